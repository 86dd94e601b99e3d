/*
 * Sets up application-wide state: lazily created static databases, logger configuration, the root
 * page, and handlers that turn connector events into main-thread alerts and a regained connection
 * into a sync. The general database is read while the App is being constructed to get the logging
 * level, so it is created before the logger is configured. The contacts database can be dropped at
 * runtime. Its drop handler clears the cached instance, so the next read of ContactsDatabase calls
 * TryCreate again.
 */
using ContactsPhone.Classes;
using ContactsPhone.Connector;
using ContactsPhone.DAL;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Plugin.SimpleLogger;
using Syncfusion.Licensing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    public partial class App : Application
    {
        /// <summary>
        /// Cached instance shared by all App instances; null until first read, and reset to null
        /// when the database reports it was dropped.
        /// </summary>
        private static CrmContactsDatabase contactsDatabase = null;
        private static CrmGeneralDatabase generalDatabase = null;
        /// <summary>
        /// Created on the first read and kept for the rest of the process; nothing here resets it.
        /// </summary>
        public static CrmGeneralDatabase GeneralDatabase
        {
            get
            {
                if (generalDatabase == null)
                    generalDatabase = new CrmGeneralDatabase();
                return generalDatabase;
            }
        }
        /// <summary>
        /// The static OnDatabaseDropped handler is removed before it is added, so it is attached
        /// once however often the property is read.
        /// </summary>
        public static CrmContactsDatabase ContactsDatabase
        {
            get
            {
                // TryCreate may return null; then nothing is cached and each later read retries
                // creation.
                if (contactsDatabase == null)
                    contactsDatabase = CrmContactsDatabase.TryCreate();
                if (contactsDatabase != null)
                {
                    contactsDatabase.OnDatabaseDropped -= ContactsDatabase_OnDatabaseDropped;
                    contactsDatabase.OnDatabaseDropped += ContactsDatabase_OnDatabaseDropped;
                }
                return contactsDatabase;
            }
        }

        /// <summary>
        /// Clearing the field makes ContactsDatabaseReady false and forces a new TryCreate on the
        /// next ContactsDatabase read.
        /// </summary>
        private static void ContactsDatabase_OnDatabaseDropped()
        {
            contactsDatabase = null;
        }

        /// <summary>
        /// Reads the field rather than the property, so checking readiness never triggers creation
        /// or handler attachment.
        /// </summary>
        public static bool ContactsDatabaseReady
        {
            get
            {
                return contactsDatabase != null;
            }
        }
        public App()
        {
            InitializeComponent();

            // The logging level comes from GeneralDatabase, so this first read creates the general
            // database.
            CrossSimpleLogger.Current.Configure("crm_mobile", 5, 100,
                                                loggingLevel: GeneralDatabase.LoggingLevel);

            // Syncfusion license
            SyncfusionLicenseProvider.RegisterLicense(
                "SYNCFUSION_LICENSE_KEY");

            // The connector handlers below show their alerts on this page via
            // MainPage.DisplayAlert.
            MainPage = new RootPage();
            ApiConnector.Instance.OnCredentialsNeeded -= ApiConnector_CredentialsNeeded;
            ApiConnector.Instance.OnApiGenericError -= Instance_OnApiGenericError;
            ApiConnector.Instance.OnConnectionNotAvailable -= Instance_OnConnectionNotAvailable;

            ApiConnector.Instance.OnCredentialsNeeded += ApiConnector_CredentialsNeeded;
            ApiConnector.Instance.OnApiGenericError += Instance_OnApiGenericError;
            ApiConnector.Instance.OnConnectionNotAvailable += Instance_OnConnectionNotAvailable;

            // The handler is static, so removing it first keeps one sync trigger however many
            // times App is constructed.
            CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
        }

        private void Instance_OnConnectionNotAvailable(string message)
        {
            // UI calls must run on the main thread, so the alert is posted there; the message
            // argument is ignored in favour of fixed localized text.
            Device.BeginInvokeOnMainThread(() =>
            {
                MainPage.DisplayAlert(ContactsPhone.Resources.Strings.Error, ContactsPhone.Resources.Strings.InetConnectionIsNotAvailable, ContactsPhone.Resources.Strings.OK);
            });
        }

        private static void Current_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CrossSimpleLogger.Current.Debug("ConnectivityChanged to " + e.IsConnected.ToString());
            // Only a change to connected starts a synchronization; losing the connection is just
            // logged.
            if (e.IsConnected)
                QuickDataSynchronizer.Instance.Synchronize(forceSync: false);
        }

        private void Instance_OnApiGenericError(string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Unlike the connection alert, this one shows the connector's own message text.
                MainPage.DisplayAlert(ContactsPhone.Resources.Strings.Error, message, ContactsPhone.Resources.Strings.OK);
            });
        }

        private void ApiConnector_CredentialsNeeded()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Shown as a warning rather than an error, with fixed text; the handler receives
                // no message.
                MainPage.DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.LoginExpired, ContactsPhone.Resources.Strings.OK);
            });
        }

        protected override void OnStart()
        {
            CrossSimpleLogger.Current.Debug("Application started.");
            // Temporary files are cleared on each start, while sleep and resume only write to the
            // log.
            Utilities.CleanupTemporaryFiles();
        }

        protected override void OnSleep()
        {
            CrossSimpleLogger.Current.Debug("Application went to sleeep.");
        }

        protected override void OnResume()
        {
            CrossSimpleLogger.Current.Debug("Application resumed.");
        }
    }
}
