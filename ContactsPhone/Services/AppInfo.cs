using ContactsPhone.Abstractions;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContactsPhone.Services.AppInfo))]
namespace ContactsPhone.Services
{
    /// <summary>
    /// The app's version name (major.minor.build) and version code (revision) from its assembly.
    /// </summary>
    public class AppInfo : IAppInfo
    {
        private static System.Version Version => typeof(App).Assembly.GetName().Version;

        public string GetVersionName()
        {
            return $"{Version.Major}.{Version.Minor}.{Version.Build}";
        }

        public string GetVersionCode()
        {
            return Version.Revision.ToString();
        }
    }
}
