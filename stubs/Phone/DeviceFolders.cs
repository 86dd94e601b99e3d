// Stand-in for the phone's per-app storage: the app's data folder is $CONTACTSPHONE_DATA, else the
// user's local application data folder under ContactsPhone. Used by the device stand-ins here.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    /// <summary>Stand-in for Xamarin.Essentials.FileSystem (its portable build throws here).</summary>
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("CONTACTSPHONE_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ContactsPhone");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
    }
}
