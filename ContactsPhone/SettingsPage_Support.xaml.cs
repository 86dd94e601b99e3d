/*
 * Backs the support tab of the settings screen, which has three jobs. It keeps the logging level
 * in step between a picker, the general database and the running logger. It packs either the
 * database files or the sync and error logs into temporary files, then posts them to the server
 * through ApiConnector or attaches them to an email: on Android through the IMailer dependency
 * service, elsewhere through the messaging plugin. It checks for updates by downloading an XML
 * maintenance record. If the user agrees and nothing is left unsynchronized, it drops the contacts
 * database and opens the platform's download link. The two prepare helpers return an empty string
 * to tell their callers that nothing usable was produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ContactsPhone.Connector;
using ContactsPhone.DAL;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using ContactsPhone.ViewModel;
using Plugin.Messaging;
using Plugin.SimpleLogger;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ContactsPhone
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage_Support : ContentPage
    {
        /// <summary>
        /// Stays null until Setup runs. OnCheckForUpdateClicked dereferences it straight away, so
        /// Setup must be called before the update button can be used.
        /// </summary>
        SettingsViewModel ViewModel;

        public SettingsPage_Support ()
		{
			InitializeComponent();
        }

        /// <summary>
        /// Stores the view model first, then loads the persisted log level into the picker. The
        /// picker therefore shows the saved level rather than its default index.
        /// </summary>
        public void Setup(SettingsViewModel vm)
        {
            ViewModel = vm;
            SetLogLevelPicker();
        }

        /// <summary>
        /// Maps the stored level to a picker index. Debug and Verbose both map to 0, so a stored
        /// Verbose is shown as Debug. Any level not listed falls back to index 2, the same fallback
        /// GetLogLevelFromPicker uses. The picker's items must stay in the order Debug, Info,
        /// Warning, Error for these indices to mean the right thing.
        /// </summary>
        private void SetLogLevelPicker()
        {
            var finalLevel = App.GeneralDatabase.LoggingLevel;

            if (finalLevel == Plugin.SimpleLogger.Abstractions.LogLevel.Debug || finalLevel == Plugin.SimpleLogger.Abstractions.LogLevel.Verbose)
                pckLogLevel.SelectedIndex = 0;
            else if (finalLevel == Plugin.SimpleLogger.Abstractions.LogLevel.Info)
                pckLogLevel.SelectedIndex = 1;
            else if (finalLevel == Plugin.SimpleLogger.Abstractions.LogLevel.Warning)
                pckLogLevel.SelectedIndex = 2;
            else if (finalLevel == Plugin.SimpleLogger.Abstractions.LogLevel.Error)
                pckLogLevel.SelectedIndex = 3;
            else
                pckLogLevel.SelectedIndex = 2;
        }

        /// <summary>
        /// Inverse of SetLogLevelPicker. An index of -1 (nothing selected) or anything above 3
        /// yields Warning. A round trip is lossy: a stored Verbose shows as index 0 and is written
        /// back as Debug the next time the picker changes.
        /// </summary>
        private Plugin.SimpleLogger.Abstractions.LogLevel GetLogLevelFromPicker()
        {
            int selectedIx = pckLogLevel.SelectedIndex;

            if (selectedIx == 0)
                return Plugin.SimpleLogger.Abstractions.LogLevel.Debug;
            else if (selectedIx == 1)
                return Plugin.SimpleLogger.Abstractions.LogLevel.Info;
            else if (selectedIx == 2)
                return Plugin.SimpleLogger.Abstractions.LogLevel.Warning;
            else if (selectedIx == 3)
                return Plugin.SimpleLogger.Abstractions.LogLevel.Error;
            else
                return Plugin.SimpleLogger.Abstractions.LogLevel.Warning;
        }
        
        /// <summary>
        /// Persists the chosen level, then applies it to the live logger. If SaveSettings throws,
        /// the logger keeps its old level, so the database and the running logger never disagree
        /// the other way round.
        /// </summary>
        private void LogLevelChanged(object sender, EventArgs ea)
        {
            var selectedLogLevel = GetLogLevelFromPicker();

            // The level is stored as the numeric enum value in text form under the fixed settings
            // id. Whatever reads LoggingLevel back must parse that integer, not a level name.
            var logLevelSettings = new Settings { LocalId = Classes.Constants.SETTINGS_LOGLEVEL_ID, Value = ((int)selectedLogLevel).ToString() };

            App.GeneralDatabase.SaveSettings(logLevelSettings);
            CrossSimpleLogger.Current.SetLogLevel(selectedLogLevel);
        }

        // prepare database files
        private string PrepareDatabaseZipFile()
        {
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "PrepareDatabaseZipFile"));

            try
            {
                var fileNames = new List<string>();

                var fileSystem = DependencyService.Get<Abstractions.IFileSystem>();

                // Reserves a temporary path ending in zip. The archive is written there, and the
                // path is handed to the caller, which owns the file afterwards.
                string zipFileName = fileSystem.GetTemporaryFileName("Database", "zip");

                // The general database is always included. The contacts database is added only
                // when the app reports it ready, so before the first contacts load the archive
                // holds a single file.
                fileNames.Add(CrmGeneralDatabase.GetFullDatabaseFileName());

                if (App.ContactsDatabaseReady)
                {
                    fileNames.Add(CrmContactsDatabase.GetFullDatabaseFileName());
                }

                fileSystem.ZipFiles(fileNames, zipFileName);

                CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "PrepareDatabaseZipFile"));
                return zipFileName;
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "PrepareDatabaseZipFile"), ex);
                // An empty string is the failure signal that both database handlers test for
                // before choosing their fallback.
                return "";
            }
        }

        // database files to server
        void OnDatabaseToServerClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "OnDatabaseToServerClicked"));

            try
            {
                // The zip helper catches its own errors, so a failed archive arrives here as an
                // empty string rather than an exception.
                string zip = PrepareDatabaseZipFile();

                if (zip != "")
                {
                    ApiConnector.Instance.SubmitLogFile(zip);
                    DisplayAlert(ContactsPhone.Resources.Strings.Success, ContactsPhone.Resources.Strings.DatabaseHasBeenSubmittedToServer, ContactsPhone.Resources.Strings.OK);
                }
                else
                {
                    // Fallback when no archive could be built. Both raw database files are
                    // submitted one after the other, and the contacts file is sent even when
                    // ContactsDatabaseReady is false. An exception from either call goes to the
                    // catch and shows the error alert instead of success.
                    ApiConnector.Instance.SubmitLogFile(CrmGeneralDatabase.GetFullDatabaseFileName());
                    ApiConnector.Instance.SubmitLogFile(CrmContactsDatabase.GetFullDatabaseFileName());

                    DisplayAlert(ContactsPhone.Resources.Strings.Success, ContactsPhone.Resources.Strings.DatabaseHasBeenSubmittedToServer, ContactsPhone.Resources.Strings.OK);
                }

                CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "OnDatabaseToServerClicked"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "OnDatabaseToServerClicked"), ex);
                // The exception message is inserted into the localized error text so the user sees
                // the cause.
                DisplayAlert(ContactsPhone.Resources.Strings.Error, String.Format(ContactsPhone.Resources.Strings.ErrorSubmittingLogs, ex.Message), ContactsPhone.Resources.Strings.OK);
            }            
        }

        // database files to support
        void OnDatabaseToSupportClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "OnDatabaseToSupportClicked"));

            try
            {
                var emailMessenger = CrossMessaging.Current.EmailMessenger;
                // Email needs both plain sending and attachment support. If either is missing,
                // nothing is prepared, and only the cannot-send warning is shown.
                if (emailMessenger.CanSendEmail && emailMessenger.CanSendEmailAttachments)
                {
                    string mimeType = "application/zip";

                    // prepare database files
                    string zip = PrepareDatabaseZipFile();

                    // On fallback only the general database is attached, as a generic binary type,
                    // because no archive exists to carry the contacts file.
                    if (zip == "")  // raw fallback for GetTempFileName error
                    {
                        mimeType = "application/octet-stream";
                        zip = CrmGeneralDatabase.GetFullDatabaseFileName();
                    }

                    // Android goes through the platform mailer from the dependency service,
                    // passing the attachment path and MIME type directly. Other platforms build
                    // the message with the plugin's EmailMessageBuilder and send it through the
                    // same messenger whose capabilities were checked above.
                    if (Device.OS == TargetPlatform.Android)
                    {
                        var mailer = DependencyService.Get<Abstractions.IMailer>();
                        mailer.SendMail("support@contacts-help.example", "Contacts Phone - logs from device", "", zip, mimeType);
                    }
                    else
                    {
                        var builder = new EmailMessageBuilder();
                        builder.To("support@contacts-help.example");
                        builder.Subject("Contacts Phone - logs from device");
                        builder.WithAttachment(zip, mimeType);
                        emailMessenger.SendEmail(builder.Build());
                    }
                    CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "OnDatabaseToSupportClicked"));
                }
                else
                {
                    DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CannotSendEmail, ContactsPhone.Resources.Strings.OK);
                }
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "OnDatabaseToSupportClicked"), ex);
                DisplayAlert(ContactsPhone.Resources.Strings.Error, String.Format(ContactsPhone.Resources.Strings.ErrorSendingLogs, ex.Message), ContactsPhone.Resources.Strings.OK);
            }            
        }

        // prepare log files
        private string PrepareLogsZipFile()
        {
            // Builds a logs archive from two sources: sync log rows from the general database and
            // the logger's full stored content. Returns an empty string when both are empty, and
            // no file is created then. If anything fails, it falls back to one plain text file;
            // only if that also fails does it return an empty string.
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "PrepareLogsZipFile"));
            string syncLogText = "";
            string errorLogText = "";

            // Fetched outside the try so the catch block can still use it for the plain text
            // fallback.
            var fileSystem = DependencyService.Get<Abstractions.IFileSystem>();

            try
            {
                // concat sync log entries
                var sb = new StringBuilder();

                // Newest entries come first, so the top of the sync log shows the most recent
                // events.
                foreach (SyncLog logItem in App.GeneralDatabase.GetSyncLogs().OrderByDescending(x => x.EventDate))
                {
                    // Each row becomes one text line of date, object name and message joined by
                    // commas, for example a date, then an object name, then the message text.
                    sb.AppendLine(String.Format("{0},{1},{2}", logItem.EventDate.ToString(), logItem.ObjectName, logItem.Message));
                }

                // With no sync rows, syncLogText stays empty. This lets the check below skip file
                // creation when the error log is empty as well.
                if (sb.Length > 0)
                {
                    syncLogText = sb.ToString();
                }

                // load error log logs file
                errorLogText = CrossSimpleLogger.Current.GetAllLogContent();

                string zip = "";

                // Either text being non-empty is enough. The empty one is still written as an
                // empty file, so the archive always holds exactly two entries.
                if (!String.IsNullOrEmpty(syncLogText) || !String.IsNullOrEmpty(errorLogText))
                {
                    // place those two into a simple ziped file
                    zip = DependencyService.Get<Abstractions.IFileSystem>().GetTemporaryFileName("Logs", "zip");

                    string syncLogFile = fileSystem.GetTemporaryFileName("SyncLog", "log");
                    fileSystem.SaveToTextFile(syncLogFile, syncLogText);

                    string errorLogFile = fileSystem.GetTemporaryFileName("ErrorLog", "log");
                    fileSystem.SaveToTextFile(errorLogFile, errorLogText);

                    var fileNames = new List<string>();
                    fileNames.Add(syncLogFile);
                    fileNames.Add(errorLogFile);

                    // The per-log temporary files are deleted only after zipping succeeds. If
                    // ZipFiles throws, they are left behind and the catch path runs instead.
                    fileSystem.ZipFiles(fileNames, zip);

                    fileSystem.DeleteFile(errorLogFile);
                    fileSystem.DeleteFile(syncLogFile);
                }

                CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "PrepareLogsZipFile"));
                return zip;
            }
            catch (Exception ex)
            {
                try
                {
                    // desperately try to save up content if zip part of path fails
                    string rawLogsPath = fileSystem.GetTemporaryFileName("Logs", "txt");
                    // Saves whatever text was collected before the failure. Five CRLF pairs
                    // separate the sync log from the error log. If the failure happened before
                    // GetAllLogContent ran, only the sync text is present.
                    fileSystem.SaveToTextFile(rawLogsPath, syncLogText + "\r\n\r\n\r\n\r\n\r\n" + errorLogText);
                    return rawLogsPath;
                }
                catch (Exception ex2)
                {
                    // The fallback's own failure is logged first, then the original exception, and
                    // the method ends with an empty result.
                    CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "PrepareLogsZipFile.CatchBlock"), ex2);
                }

                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "PrepareLogsZipFile"), ex);
                return "";
            }           
        }

        void OnSubmitLogToServerClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "OnSubmitLogToServer"));

            try
            {
                // A non-empty result may be either the zip or the plain text fallback, and both
                // are submitted the same way. An empty result sends nothing and shows no alert.
                string zip = PrepareLogsZipFile();

                if (zip != "")
                {
                    ApiConnector.Instance.SubmitLogFile(zip);
                    DisplayAlert(ContactsPhone.Resources.Strings.Success, ContactsPhone.Resources.Strings.LogsHaveBeenSubmittedToServer, ContactsPhone.Resources.Strings.OK);
                }

                CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "OnSubmitLogToServer"));
            }
            catch (Exception ex)
            {
                DisplayAlert(ContactsPhone.Resources.Strings.Error, String.Format(ContactsPhone.Resources.Strings.ErrorSubmittingLogs, ex.Message), ContactsPhone.Resources.Strings.OK);
                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "OnSubmitLogToServer"), ex);
            }
        }

        void OnMailLogToSupportClicked(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodEntered, "OnMailLogToSupportClicked"));

            try
            {
                string zip = PrepareLogsZipFile();

                string mimeType = "application/zip";

                // A txt suffix means PrepareLogsZipFile fell back to plain text, so the attachment
                // type is switched to match. An empty result does not end with txt and keeps the
                // zip type, but it is filtered out below.
                if (zip.EndsWith("txt"))
                {
                    mimeType = "text/plain";
                }

                // With no logs or a total failure, the handler finishes silently without showing
                // any message.
                if (!String.IsNullOrEmpty(zip))
                {
                    var emailMessenger = CrossMessaging.Current.EmailMessenger;
                    if (emailMessenger.CanSendEmail && emailMessenger.CanSendEmailAttachments)
                    {
                        if (Device.OS == TargetPlatform.Android)
                        {
                            var mailer = DependencyService.Get<Abstractions.IMailer>();
                            mailer.SendMail("support@contacts-help.example", "Contacts Phone - logs from device", "", zip, mimeType);
                        }
                        else
                        {
                            var builder = new EmailMessageBuilder();
                            builder.To("support@contacts-help.example");
                            builder.Subject("Contacts Phone - logs from device");
                            builder.WithAttachment(zip, mimeType);
                            emailMessenger.SendEmail(builder.Build());
                        }
                    }
                    else
                    {
                        DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.CannotSendEmail, ContactsPhone.Resources.Strings.OK);
                    }
                }

                CrossSimpleLogger.Current.Debug(String.Format(ContactsPhone.Resources.Strings.MethodFinished, "OnMailLogToSupportClicked"));
            }
            catch (Exception ex)
            {
                DisplayAlert(ContactsPhone.Resources.Strings.Error, String.Format(ContactsPhone.Resources.Strings.ErrorSendingLogs, ex.Message), ContactsPhone.Resources.Strings.OK);
                CrossSimpleLogger.Current.Error(String.Format(ContactsPhone.Resources.Strings.MethodException, "OnMailLogToSupportClicked"), ex);
            }
        }

        // maintenance handling
        delegate void MaintenanceLoaded(Maintenance ticket);

        /// <summary>
        /// Downloads the maintenance XML and reports back only through the callback: a parsed
        /// Maintenance on success, null on a faulted or cancelled request, an empty body or a parse
        /// error. The continuation is not tied to the UI thread, so callers must marshal to the
        /// main thread before touching the page. Every path, including a synchronous failure to
        /// start the request, ends in exactly one callback.
        /// </summary>
        void DownloadMaintenanceTicket(string maintenanceUrl, MaintenanceLoaded callback)
        {
            var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);  // lower timout then standard api call request

            try
            {
                        var getResult = httpClient.GetStringAsync(maintenanceUrl);
                        
                        getResult.ContinueWith((t) =>
                        {
                            // Checks the captured task rather than t; both are the same task here.
                            // A faulted or timed-out (cancelled) download reports null so the
                            // caller shows a single error alert instead of an exception.
                            httpClient.Dispose();
                            if (getResult.Status != TaskStatus.RanToCompletion)
                            {
                                callback?.Invoke (null);
                            }
                            else
                            {
                                // An empty body cannot be deserialized, so it is reported as a
                                // missing ticket rather than parsed.
                                if (!String.IsNullOrEmpty(getResult.Result))
                                {
                                    try
                                    {
                                        // The XML root must match what XmlSerializer expects for
                                        // Maintenance. A mismatch throws and is reported as null
                                        // through the inner catch.
                                        System.Xml.Serialization.XmlSerializer xml = new System.Xml.Serialization.XmlSerializer(typeof(Maintenance));
                                        Maintenance ticket = null;

                                        using (System.IO.StringReader reader = new System.IO.StringReader(getResult.Result))
                                        {
                                            ticket = xml.Deserialize(reader) as Maintenance;
                                        }

                                        callback?.Invoke(ticket);
                                    }
                                    catch (Exception ex)
                                    {
                                        CrossSimpleLogger.Current.Error("DownloadMaintenanceTicket.Parse", ex);
                                        callback?.Invoke(null);
                                    }
                                }
                                else
                                {
                                    callback?.Invoke (null);
                                }
                     }

                 });
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown while starting the request, such as an unusable URL,
                // so the callback still fires and the button gets re-enabled.
                CrossSimpleLogger.Current.Error("DownloadMaintenanceTicket", ex);
                callback?.Invoke(null);
            }
        }

        // update check
        void OnCheckForUpdateClicked(object sender, EventArgs ea)
        {
            // Disabled so the user cannot start overlapping checks. The finally block in the
            // main-thread lambda is the only place that re-enables it, which works because
            // DownloadMaintenanceTicket invokes the callback on every path.
            ViewModel.CheckForUpdatesEnabled = false;

            DownloadMaintenanceTicket(App.GeneralDatabase.GetMaintenanceUrl(), (ticket) =>
            {
                // The callback arrives on a background continuation, and DisplayAlert and the view
                // model binding need the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        if (ticket == null)
                        {
                            await DisplayAlert(ContactsPhone.Resources.Strings.Error, ContactsPhone.Resources.Strings.FailedToDownloadUpgradeInfo, ContactsPhone.Resources.Strings.OK);
                            return;
                        }

                        // Starts as true with an empty URL. On a platform that is neither Android
                        // nor iOS, the user gets the same-version prompt, and the empty URL then
                        // ends the method before anything is dropped.
                        bool sameVersion = true;
                        string upgradeUrl = "";
                        string myPureVersionInfo = ViewModel.PureVersionInfo;

                        if (Device.OS == TargetPlatform.Android)
                        {
                            // Exact string comparison, so "1.2" and "1.2.0" count as different
                            // versions and trigger the new-version prompt.
                            sameVersion = (myPureVersionInfo == ticket.LatestVersionAndroid);
                            upgradeUrl = ticket.DownloadUrlAndroid;
                        }
                        else if (Device.OS == TargetPlatform.iOS)
                        {
                            sameVersion = (myPureVersionInfo == ticket.LatestVersionIOS);
                            upgradeUrl = ticket.DownloadUrlIOS;
                        }

                        // The user can choose to reinstall even when already on the latest
                        // version, so both prompts can lead on to the download path.
                        bool doDownload = false;

                        if (sameVersion)
                        {
                            if (await DisplayAlert(ContactsPhone.Resources.Strings.Info, String.Format(ContactsPhone.Resources.Strings.YouAreOnSameVersion, myPureVersionInfo), ContactsPhone.Resources.Strings.Yes, ContactsPhone.Resources.Strings.No))
                            {
                                doDownload = true;
                            }
                        }
                        else
                        {
                            if (await DisplayAlert(ContactsPhone.Resources.Strings.Info, String.Format(ContactsPhone.Resources.Strings.NewVersionAvailable, upgradeUrl), ContactsPhone.Resources.Strings.Yes, ContactsPhone.Resources.Strings.No))
                            {
                                doDownload = true;
                            }
                        }

                        // Without a download URL for this platform there is nothing to open, so nothing
                        // is dropped.
                        if (!doDownload || String.IsNullOrEmpty(upgradeUrl)) return;

                        // check for dirty content and refuse upgrade if user has outstanding unsynchronized work
                        var dirtyContacts = new List<ContactFull>();

                        if (App.ContactsDatabaseReady)
                        {
                            // Without a ready contacts database, there are no contacts to check,
                            // and the list stays empty.
                            dirtyContacts = App.ContactsDatabase.GetDirtyContacts();
                        }

                        // Calendar events whose ParentId is null or 0 are counted as outstanding
                        // local work that would be lost.
                        var dirtyEvents = App.GeneralDatabase.GetCalendarEvents().Where(ce => ce.ParentId == null || ce.ParentId == 0).ToList();

                        // Any unsynchronized contact or event blocks the upgrade entirely. The
                        // user is asked to sync first, and nothing is dropped.
                        if (dirtyContacts.Count > 0 || dirtyEvents.Count > 0)
                        {
                            await DisplayAlert(ContactsPhone.Resources.Strings.Warning, ContactsPhone.Resources.Strings.SyncDataFirstBeforeUpgrade, ContactsPhone.Resources.Strings.OK);
                        }
                        else
                        {
                            // drop database
                            bool dropSucceeded = true;

                            // When the contacts database was never ready, there is nothing to
                            // drop, and dropSucceeded stays true.
                            if (App.ContactsDatabaseReady)
                            {
                                dropSucceeded = App.ContactsDatabase.DropDatabase();
                            }

                            if (dropSucceeded)
                            {
                                // prepare database for subsequent database reload in login process
                                App.GeneralDatabase.DownloadPromptDisplayed = false;
                                // Both flags are reset before the upgrade URL opens. A failure
                                // after this point leaves them reset even though no upgrade
                                // happened.
                                App.GeneralDatabase.LastContactSyncDate = null;

                                // display upgrade hint
                                await DisplayAlert(ContactsPhone.Resources.Strings.Info, ContactsPhone.Resources.Strings.UpgradeHint, ContactsPhone.Resources.Strings.OK);

                                // open upgrade
                                Device.OpenUri(new Uri(upgradeUrl));
                            }
                            else
                            {
                                // On a failed drop, the flags are left unchanged and no download
                                // link is opened.
                                await DisplayAlert(ContactsPhone.Resources.Strings.Error, ContactsPhone.Resources.Strings.DropDatabaseFailed, ContactsPhone.Resources.Strings.OK);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any unexpected error during the upgrade flow is logged and shown as a
                        // generic alert. The finally block then re-enables the button.
                        CrossSimpleLogger.Current.Error("ApplicationUpgrade", ex);
                        await DisplayAlert(ContactsPhone.Resources.Strings.Error, ContactsPhone.Resources.Strings.UnknownErrorOnUpgrade, ContactsPhone.Resources.Strings.OK);
                    }
                    finally
                    {
                        ViewModel.CheckForUpdatesEnabled = true;
                    }

                });
            });

        }
    }
}
