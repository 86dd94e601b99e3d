/*
 * Covers the Settings page's General and Support tabs after logging in through the login page,
 * with no contacts database. The General tab shows settings and stores them in numbered slots. The
 * Support tab shows the version, sets the log level, mails or uploads zipped logs and the
 * database, and checks the server's maintenance file for a newer version. Mailed archives land in
 * an outbox folder and uploaded ones in the server's uploads folder, both under the test data
 * folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using Plugin.SimpleLogger.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;

namespace ContactsPhone.Tests
{
    public class SettingsTests : ServerTestBase
    {
        readonly RootPage root;

        public SettingsTests()
        {
            root = (RootPage)LogIn().MainPage;
        }

        [Fact]
        public void General_ShowsTheStoredSettings_SaveStoresThemInTheirSlots()
        {
            var general = OpenSettingsTab<SettingsPage_General>(root, "pageGeneral");
            Assert.Same(general, HeadlessForms.VisiblePage);
            var url = general.All().OfType<Entry>().Single(e => e.Placeholder == "Application URL");
            // Defaults after login are the URL typed at login, remember-me and automatic sync on,
            // a near-contact threshold of 15 and a sync interval of 12.
            Assert.Equal((Url, true, true, 15.0, 12.0), (url.Text, general.Named<Switch>("swRememberMe").IsToggled, general.Named<Switch>("swSyncAutomatically").IsToggled,
                general.Named<Slider>("sldNearContactThreshold").Value, general.Named<Slider>("sldContactSyncInterval").Value));

            url.Text = "http://127.0.0.1:1";
            general.Named<Switch>("swRememberMe").IsToggled = false;
            general.Named<Switch>("swCheckConnection").IsToggled = false;
            general.Named<Switch>("swSyncAutomatically").IsToggled = false;
            general.Named<Slider>("sldNearContactThreshold").Value = 40;
            general.Named<Slider>("sldContactSyncInterval").Value = 24;
            general.All().OfType<Entry>().Single(e => e.Placeholder == "Maintenance URL").Text = Url + "/maintenance.xml";
            general.Click("Save Settings");

            // Settings are stored as text by slot: 1 holds the application URL, 9 the threshold,
            // 10 the interval and 12 the maintenance URL, while slots 4, 6 and 7 hold "False" for
            // the three switches turned off.
            Assert.Equal(("http://127.0.0.1:1", "False", "False", "False", "40", "24", Url + "/maintenance.xml"),
                (Setting(1), Setting(4), Setting(6), Setting(7), Setting(9), Setting(10), Setting(12)));
            // Reopening the tab reads the stored values back into the controls.
            general = OpenSettingsTab<SettingsPage_General>(root, "pageGeneral");
            Assert.Equal(("http://127.0.0.1:1", false, false, 40.0), (general.All().OfType<Entry>().Single(e => e.Placeholder == "Application URL").Text,
                general.Named<Switch>("swCheckConnection").IsToggled, general.Named<Switch>("swSyncAutomatically").IsToggled, general.Named<Slider>("sldNearContactThreshold").Value));
        }

        SettingsPage_Support OpenSupport() => OpenSettingsTab<SettingsPage_Support>(root, "pageSupport");

        [Fact]
        public void Support_VersionAndLogLevel()
        {
            var support = OpenSupport();
            Assert.Equal("Application Version: 1.0.0 (1)", ((SettingsViewModel)support.BindingContext).VersionInfo);

            // Index 3 of the picker selects LogLevel.Error and stores it as the general database's
            // logging level.
            support.Named<Picker>("pckLogLevel").SelectedIndex = 3;
            Assert.Equal(LogLevel.Error, App.GeneralDatabase.LoggingLevel);
            // The warning is written while the level is Error, so it must not reach the log; the
            // debug line written after switching to index 0 must.
            CrossSimpleLogger.Current.Warning("hidden warning");
            support.Named<Picker>("pckLogLevel").SelectedIndex = 0;
            CrossSimpleLogger.Current.Debug("shown debug line");
            var log = CrossSimpleLogger.Current.GetAllLogContent();
            Assert.DoesNotContain("hidden warning", log);
            Assert.Contains("shown debug line", log);
        }

        [Fact]
        public void Support_MailAndSubmitLogsAndDatabase()
        {
            // Saves a sync log row before any archive is made; the log archive below lists a
            // SyncLog entry beside ErrorLog.
            App.GeneralDatabase.SaveSyncLog(new SyncLog { ObjectName = "C-Up", EventDate = DateTime.Now, Message = "a sync step" });
            var support = OpenSupport();
            var outbox = Path.Combine(DataFolder, "outbox");
            var uploads = Path.Combine(DataFolder, "uploads");
            // Lists a zip's entry names, each cut at the first underscore and sorted, so suffixed
            // names compare by their prefix alone.
            string[] Entries(string zip) { using (var archive = ZipFile.OpenRead(zip)) return archive.Entries.Select(e => e.Name.Split('_')[0]).OrderBy(n => n).ToArray(); }

            support.Click("Mail logs to support");
            support.Click("Mail DB to support");
            // Both archives are written in the background, so the test waits until the outbox
            // holds two zips.
            Ui.WaitUntil(() => Directory.Exists(outbox) && Directory.GetFiles(outbox, "*.zip").Length == 2);
            var mails = Directory.GetFiles(outbox, "*-mail.txt").Select(File.ReadAllText).ToArray();
            Assert.All(mails, mail => Assert.StartsWith("To: support@contacts-help.example", mail));
            // Sorting by the text after the last hyphen puts the database archive first and the
            // log archive second.
            var zips = Directory.GetFiles(outbox, "*.zip").OrderBy(f => Path.GetFileName(f).Split('-').Last()).ToArray();
            Assert.Equal(new[] { "CRM" }, Entries(zips[0]));
            Assert.Equal(new[] { "ErrorLog", "SyncLog" }, Entries(zips[1]));

            support.Click("Submit logs to server");
            support.Click("Submit DB to server");
            Ui.WaitUntil(() => Directory.Exists(uploads) && Directory.GetFiles(uploads).Length == 2);
            // The uploads folder holds the same two archives, here ordered by full path.
            Assert.Equal(new[] { new[] { "CRM" }, new[] { "ErrorLog", "SyncLog" } }, Directory.GetFiles(uploads).OrderBy(f => f).Select(Entries));
        }

        [Fact]
        public void Support_CheckForUpdates()
        {
            // Slot 12 points the update check at the server's maintenance file.
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 12, Value = Url + "/maintenance.xml" });
            ApiConnector.Instance.DownloadContactsDatabase(DAL.CrmContactsDatabase.GetFullDatabaseFileName()).Wait();
            _ = App.ContactsDatabase;
            // With a contact sync date and a pending local event in place, the first check finds
            // unsynced work.
            App.GeneralDatabase.LastContactSyncDate = DateTime.Now;
            var pending = new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, MediumName = "Call", StartDate = DateTime.Now };
            App.GeneralDatabase.SaveCalendarEvent(pending);
            // Any alert whose accept button is Yes is answered yes.
            HeadlessForms.AnswerAlert = alert => alert.SetResult(alert.Accept == Resources.Strings.Yes);
            var support = OpenSupport();
            bool Shown(string message) => HeadlessForms.Alerts.Any(a => a.Message == message);

            support.Click("Check for updates");
            Ui.WaitUntil(() => Shown(Resources.Strings.SyncDataFirstBeforeUpgrade));
            // The first check still reports the same version and leaves the contacts database
            // ready.
            Assert.True(Shown(string.Format(Resources.Strings.YouAreOnSameVersion, Server.Data.Maintenance.LatestVersionAndroid)));
            Assert.True(App.ContactsDatabaseReady);

            App.GeneralDatabase.DeleteCalendarEvent(pending.LocalId);
            // A version higher than the app's 1.0.0 (1) makes the next check offer the download.
            Server.Data.Maintenance.LatestVersionAndroid = "1.1.0 (2)";
            support.Click("Check for updates");
            // Waits until the app opens the download link.
            Ui.WaitUntil(() => HeadlessForms.OpenedUris.Any());

            Assert.True(Shown(string.Format(Resources.Strings.NewVersionAvailable, "http://127.0.0.1/download/contactsphone.apk")));
            Assert.Equal("http://127.0.0.1/download/contactsphone.apk", HeadlessForms.OpenedUris.Last().ToString());
            // Accepting the upgrade removes the contacts database file and clears both the
            // download-prompt flag and the last contact sync date.
            Assert.False(App.ContactsDatabaseReady);
            Assert.False(File.Exists(Path.Combine(DataFolder, "CRM_Contacts.db3")));
            Assert.Equal((false, (DateTime?)null), (App.GeneralDatabase.DownloadPromptDisplayed, App.GeneralDatabase.LastContactSyncDate));
        }
    }
}
