/*
 * Tests login, automatic login, log off and API error handling through the headless app and the
 * test server. A successful login stores the URL and credentials in settings slots 1 to 4, shows
 * the calendar, downloads users and codelists in the background and prompts for the contacts
 * database download. The last tests reach into ApiConnector's private static access token to check
 * that an expired ticket is renewed once, and that a second failure raises the login-expired
 * alert.
 */
using System.Linq;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class LoginTests : ServerTestBase
    {
        [Fact]
        public void LogIn_StoresSettings_ShowsMenu_DownloadsCodelistsAndUsers_OffersDownload()
        {
            var app = LogIn();

            Assert.IsType<CalendarPage>(HeadlessForms.VisiblePage);
            // Slots 1 to 3 hold the URL, username and password, and slot 4 is stored as "True".
            Assert.Equal((Url, "anna", "anna-pass", "True"), (Setting(1), Setting(2), Setting(3), Setting(4)));
            Assert.True(((MenuPageViewModel)((RootPage)app.MainPage).Master.BindingContext).IsLoggedIn);
            // Users and codelists arrive in the background, so the test waits for the expected
            // counts.
            Ui.WaitUntil(() => App.GeneralDatabase.GetUsers().Count == 3 && App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Region").Count == 2);
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.ConfirmContactsDatabaseDownload);
            Assert.True(App.GeneralDatabase.DownloadPromptDisplayed);
        }

        [Fact]
        public void LogIn_YesToDownloadPrompt_OpensSettingsOnSyncTab()
        {
            // Answering yes to the download prompt opens settings on the sync tab.
            LogIn(downloadAnswer: true);

            Assert.IsType<SettingsPage_Sync>(HeadlessForms.VisiblePage);
        }

        [Theory]
        [InlineData("anna", "", "MissingUsernameOrPassword")]
        [InlineData("anna", "wrong", null)]
        public void LogIn_Refused_ShowsTheReason(string user, string password, string resource)
        {
            StartApp();
            var login = (LoginPage)HeadlessForms.VisiblePage;
            login.Type("txtUrl", Url);
            login.Type("txtUsername", user);
            login.Type("txtPassword", password);
            login.Click("Login");

            // A null resource means the page shows the server's own refusal text, not a resource
            // string.
            var expected = resource == null ? "Incorrect username or password." : Resources.Strings.MissingUsernameOrPassword;
            Ui.WaitUntil(() => ((LoginPageViewModel)login.BindingContext).ErrorMessage == expected);
            Assert.Same(login, HeadlessForms.VisiblePage);
            // A refused login stores no username.
            Assert.Null(Setting(2));
        }

        [Fact]
        public void AutoLogIn_WithRememberedCredentials()
        {
            // Slots 1 to 4 and 11 are pre-filled so that startup logs in on its own with these
            // credentials.
            foreach (var (slot, value) in new[] { (1, Url), (2, "bob"), (3, "bob-pass"), (4, "True"), (11, "true") })
                App.GeneralDatabase.SaveSettings(new Settings { LocalId = slot, Value = value });

            var app = StartApp();

            Ui.WaitUntil(() => HeadlessForms.VisiblePage is CalendarPage);
            Assert.Equal(2, ApiConnector.Instance.LoggedinUserId);
        }

        [Fact]
        public void LogOff_EndsTicket_BlanksCredentials_ShowsLogin()
        {
            var app = LogIn();
            // The access token is read before log off so the old ticket can be tried against the
            // server afterwards.
            var ticket = (string)typeof(ApiConnector).GetField("_accessToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

            ((RootPage)app.MainPage).Master.Click("Log off");

            Assert.IsType<LoginPage>(HeadlessForms.VisiblePage);
            // Log off blanks the username and password to empty strings rather than removing them.
            Assert.Equal(("", ""), (Setting(2), Setting(3)));
            // The server ends the ticket asynchronously, so the test polls until a request with it
            // returns result code 401.
            Ui.WaitUntil(() => new System.Net.Http.HttpClient().GetStringAsync($"{Url}/Mobile/{ticket}/GetCodelists").Result.Contains("\"resultCode\":401"));
        }

        [Fact]
        public void ExpiredTicket_RenewedOnce_SecondRefusalRaisesLoginExpired()
        {
            LogIn();
            var ticketField = typeof(ApiConnector).GetField("_accessToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            ticketField.SetValue(null, "expired");
            // With a stale token the call renews the ticket silently and still returns all 6
            // codelists, with no alert.
            Assert.Equal(6, ApiConnector.Instance.GetCodelists().Result.Count);
            Assert.DoesNotContain(HeadlessForms.Alerts, a => a.Message == Resources.Strings.LoginExpired);

            ticketField.SetValue(null, "expired");
            Server.Data.Users.Single(u => u.UserName == "anna").Password = "changed";
            // Once the password has changed, renewal fails as well. The call returns null and the
            // login-expired alert is shown.
            Assert.Null(ApiConnector.Instance.GetCodelists().Result);
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.LoginExpired);
        }

        [Fact]
        public void ApiErrors_ReachTheUserAsAlerts()
        {
            bool Shown(string message) => HeadlessForms.Alerts.Any(a => a.Message == message);
            LogIn("carl", "carl-pass");
            // This user lacks permission for GetUsers, and the refusal reaches the user as an
            // alert naming the method.
            Ui.WaitUntil(() => Shown(string.Format(Resources.Strings.InsufficientPermissionsFor, "GetUsers")));

            // An unknown contact id makes the server fail, which gives success false and the
            // generic server-error alert.
            Assert.False(ApiConnector.Instance.GetScheduledEvents(4242).Result.success);
            Ui.WaitUntil(() => Shown(Resources.Strings.GenericApiServerError));

            // The headless runtime treats this variable as no network, so the call returns null
            // and the no-connection alert is shown.
            System.Environment.SetEnvironmentVariable("DEVICE_NETWORK", "off");
            Assert.Null(ApiConnector.Instance.GetCodelists().Result);
            Ui.WaitUntil(() => Shown(Resources.Strings.InetConnectionIsNotAvailable));
        }
    }
}
