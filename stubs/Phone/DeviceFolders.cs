// Stand-in for the phone's per-app storage: the app's data folder is $CONTACTSPHONE_DATA, else the
// user's local application data folder under ContactsPhone (the app's services and the device
// stand-ins keep their files there).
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
    }
}
