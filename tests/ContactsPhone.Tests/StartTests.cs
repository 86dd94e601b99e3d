/*
 * Starts the app on an empty data folder and checks the first screen, the general database's five
 * tables and the start-up log line.
 */
using System;
using System.IO;
using System.Linq;
using ContactsPhone.DAL.Tables;
using Plugin.SimpleLogger;
using Plugin.SimpleLogger.Abstractions;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class StartTests : AppTestBase
    {
        [Fact]
        public void Start_ShowsRootPageWithMenuAndLogin_CreatesGeneralDatabase_AndLogs()
        {
            App.GeneralDatabase.LoggingLevel = LogLevel.Debug;

            var app = StartApp();

            var root = Assert.IsType<RootPage>(app.MainPage);
            Assert.IsType<MenuPage>(root.Master);
            Assert.IsType<LoginPage>(HeadlessForms.VisiblePage);
            // Lists only user tables, leaving out SQLite's own sqlite_ tables, sorted by name.
            using (var db = new SQLiteConnection(Path.Combine(DataFolder, "CRM_General.db3")))
                Assert.Equal(new[] { "CalendarEvent", "Codelist", "Settings", "SyncLog", "User" },
                    db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name"));
            Assert.Contains("Application started.", CrossSimpleLogger.Current.GetAllLogContent());
        }
    }
}
