using System;
using System.IO;
using System.Linq;
using ContactsPhone.Connector;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Headless;

namespace ContactsPhone.Tests
{
    /// <summary>Runs the CRM server replacement on 127.0.0.1 beside the app for each test.</summary>
    public abstract class ServerTestBase : AppTestBase
    {
        protected readonly CrmServer.Server Server;
        protected readonly string Url;
        readonly WebApplication web;

        protected ServerTestBase()
        {
            var port = Ui.FreePort();
            Url = $"http://127.0.0.1:{port}";
            (web, Server) = CrmServer.Server.Build(port, Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(DataFolder, "uploads"));
            web.StartAsync().Wait();
        }

        /// <summary>Logs in through the login page as a user does; the download prompt is answered with answer.</summary>
        protected App LogIn(string user = "anna", string password = "anna-pass", bool downloadAnswer = false)
        {
            HeadlessForms.AnswerAlert = alert => alert.SetResult(alert.Message == Resources.Strings.ConfirmContactsDatabaseDownload && downloadAnswer);
            var app = StartApp();
            var login = (LoginPage)HeadlessForms.VisiblePage;
            login.Type("txtUrl", Url);
            login.Type("txtUsername", user);
            login.Type("txtPassword", password);
            login.Click("Login");
            Ui.WaitUntil(() => !(HeadlessForms.VisiblePage is LoginPage));
            return app;
        }

        /// <summary>Logs in and lays down the server's contacts database, as the first download does.</summary>
        protected RootPage LogInWithContactsDatabase()
        {
            var root = (RootPage)LogIn().MainPage;
            Ui.WaitUntil(() => App.GeneralDatabase.GetUsers().Count == 3 && App.GeneralDatabase.GetCodelistByName("State").Count == 3);
            ApiConnector.Instance.DownloadContactsDatabase(DAL.CrmContactsDatabase.GetFullDatabaseFileName()).Wait();
            _ = App.ContactsDatabase;
            return root;
        }

        /// <summary>Opens a page from the menu and returns the page shown.</summary>
        protected static Xamarin.Forms.Page Open(RootPage root, string menuItem)
        {
            root.Master.Click(menuItem);
            return HeadlessForms.VisiblePage;
        }

        /// <summary>Opens Settings from the menu and turns to the named tab, as a user taps it.</summary>
        protected static T OpenSettingsTab<T>(RootPage root, string tabName) where T : Xamarin.Forms.Page
        {
            root.Master.Click("Settings");
            var settings = (SettingsPage)((Xamarin.Forms.NavigationPage)root.Detail).CurrentPage;
            settings.CurrentPage = settings.Named<T>(tabName);
            return (T)settings.CurrentPage;
        }

        public override void Dispose()
        {
            web.StopAsync().Wait();
            base.Dispose();
        }
    }
}
