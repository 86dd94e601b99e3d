using System.Reflection;
using ContactsPhone.DAL.Tables;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Headless;

namespace ContactsPhone.Tests
{
    /// <summary>
    /// Runs the app's code on the headless Forms platform with a fresh data folder: the app's
    /// cached databases are dropped so each test opens its own files.
    /// </summary>
    public abstract class AppTestBase : TestData
    {
        static bool platformReady;

        protected AppTestBase()
        {
            if (!platformReady)
            {
                _ = typeof(App).Assembly;
                HeadlessForms.Init();
                platformReady = true;
            }
            foreach (var name in new[] { "generalDatabase", "contactsDatabase" })
                typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(Classes.GpsLocator).GetField("lastPostionUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, System.DateTime.MinValue);
            System.Environment.SetEnvironmentVariable("DEVICE_LOCATION", null);
            System.Environment.SetEnvironmentVariable("DEVICE_NETWORK", null);
            HeadlessForms.Alerts.Clear();
            HeadlessForms.OpenedUris.Clear();
            HeadlessForms.AnswerAlert = alert => alert.SetResult(false);
        }

        /// <summary>The stored value of a settings slot.</summary>
        protected static string Setting(long slot) => App.GeneralDatabase.GetSetting(slot)?.Value;

        /// <summary>Starts the app the way the phone host does.</summary>
        protected App StartApp()
        {
            var app = new App();
            HeadlessForms.Start(app);
            return app;
        }

        /// <summary>Lays down an empty contacts database file with the app's tables.</summary>
        protected void CreateContactsDatabaseFile()
        {
            using (var db = new SQLiteConnection(System.IO.Path.Combine(DataFolder, "CRM_Contacts.db3")))
            {
                db.CreateTable<ContactFull>();
                db.CreateTable<ContactFull_Phone>();
                db.CreateTable<ContactFull_Address>();
                db.CreateTable<ContactFull_SearchTerm>();
                db.CreateTable<AccountFull>();
            }
        }
    }
}
