/*
 * Backs the settings page: server addresses, remember-me, pending counters, progress, connection
 * and auto-sync switches, the near-contact threshold, the sync interval, the last sync date and
 * the app version. The constructor seeds the addresses and remember-me directly and enables the
 * UI. It then reads the last contact sync date from App.GeneralDatabase and the version from an
 * IAppInfo service through DependencyService, so both must be available before the view model is
 * built.
 */
using ContactsPhone.Abstractions;
using ContactsPhone.Classes;
using ContactsPhone.Resources;
using System;
using Xamarin.Forms;

namespace ContactsPhone.ViewModel
{
    public class SettingsViewModel : BaseViewModel
    {
        private string applicationUrl;
        /// <summary>
        /// Unlike most properties here, this setter stores the value without raising a
        /// notification, so bound views are not told of later changes; MaintenanceUrl behaves the
        /// same way.
        /// </summary>
        public string ApplicationUrl
        {
            get { return applicationUrl; }
            set { applicationUrl = value; }
        }

        private string maintenanceUrl;
        public string MaintenanceUrl
        {
            get { return maintenanceUrl; }
            set {
                maintenanceUrl = value;
            }
        }

        private bool rememberMe;
        public bool RememberMe
        {
            get => rememberMe; set
            {
                rememberMe = value;
                OnPropertyChanged("RememberMe");
            }
        }

        private int pendingCalendarEvents;
        public int PendingCalendarEvents
        {
            get => pendingCalendarEvents; set
            {
                pendingCalendarEvents = value;
                OnPropertyChanged("PendingCalendarEvents");
            }
        }

        private int pendingContacts;
        public int PendingContacts
        {
            get => pendingContacts;
            set
            {
                pendingContacts = value;
                OnPropertyChanged("PendingContacts");
            }
        }

        private double progress;
        public double Progress
        {
            get => progress; set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private string progressText;
        public string ProgressText
        {
            get => progressText; set
            {
                progressText = value;
                OnPropertyChanged("ProgressText");
            }
        }

        private bool uiEnabled;
        public bool UIEnabled
        {
            get => uiEnabled;
            set { uiEnabled = value; OnPropertyChanged("UIEnabled"); OnPropertyChanged("CheckForUpdatesEnabled"); }
        }

        private bool checkConnection;
        public bool CheckConnection
        {
            get => checkConnection; set
            {
                checkConnection = value;
                OnPropertyChanged("CheckConnection");
            }
        }

        private bool autoSync;
        public bool AutoSync
        {
            get => autoSync; set
            {
                autoSync = value;
                OnPropertyChanged("AutoSync");
            }
        }

        private string lastUpdateDate;

        public string LastUpdateDate
        {
            get => lastUpdateDate;
            set
            {
                lastUpdateDate = value;
                OnPropertyChanged("LastUpdateDate");
            }
        }

        private double nearContactThreshold;
        public double NearContactThreshold
        {
            get => nearContactThreshold;
            set
            {
                nearContactThreshold = value;
                OnPropertyChanged("NearContactThreshold");
            }
        }

        private double contactSyncInterval;
        public double ContactSyncInterval
        {
            get => contactSyncInterval;
            set
            {
                contactSyncInterval = value;
                OnPropertyChanged("ContactSyncInterval");
            }
        }

        private string versionInfo;

        public string VersionInfo
        {
            // The getter adds the label on every read while the field holds the bare text. With a
            // name N and a code C from GetVersionInfo, this reads "Application Version: N (C)" and
            // PureVersionInfo reads "N (C)".
            get => $"Application Version: {versionInfo}";
            set { versionInfo = value; OnPropertyChanged("VersionInfo"); }
        }

        public string PureVersionInfo
        {
            get => versionInfo;
        }

        private bool checkForUpdatesEnabled = true;

        /// <summary>
        /// Reads false whenever the UI is disabled, whatever was set here. UIEnabled raises this
        /// notification too, so the binding follows both.
        /// </summary>
        public bool CheckForUpdatesEnabled
        { 
            get => checkForUpdatesEnabled && uiEnabled; 
            set { checkForUpdatesEnabled = value; OnPropertyChanged("CheckForUpdatesEnabled"); } 
        }
        
        public SettingsViewModel(string applicationUrl, bool rememberMe, string maintenanceUrl)
        {
            // These three fields are assigned directly and raise no notifications during
            // construction. UIEnabled goes through its setter, which also raises
            // CheckForUpdatesEnabled.
            this.applicationUrl = applicationUrl;
            this.maintenanceUrl = maintenanceUrl;
            this.rememberMe = rememberMe;
            this.UIEnabled = true;
            RefreshLastUpdateDate();
            GetVersionInfo();
        }

        private void GetVersionInfo()
        {
            IAppInfo versionService = DependencyService.Get<IAppInfo>();
            // Combines the service's version name and version code as "name (code)".
            VersionInfo = $"{versionService.GetVersionName()} ({versionService.GetVersionCode()})";
        }

        /// <summary>
        /// Can be called at any time to rebuild the label from the stored date. A null date puts
        /// the Never text into the label; otherwise the date is formatted by
        /// Utilities.DateTimeToSlashed_YYYYMMDDHHMM.
        /// </summary>
        public void RefreshLastUpdateDate()
        {
            var lastSyncDate = App.GeneralDatabase.LastContactSyncDate;
            if (!lastSyncDate.HasValue)
            {
                LastUpdateDate = string.Format(Strings.LastUpdateDateLabel, Strings.Never);
            }
            else
            {
                LastUpdateDate = string.Format(Strings.LastUpdateDateLabel, Utilities.DateTimeToSlashed_YYYYMMDDHHMM(Convert.ToDateTime(lastSyncDate)));
            }
        }
    }
}
