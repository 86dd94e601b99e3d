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

        public override void Dispose()
        {
            web.StopAsync().Wait();
            base.Dispose();
        }
    }
}
