/*
 * Opens SQLite connections to database files in the app data folder. It also reports whether the
 * file was new, so the caller knows to create the tables.
 */
using System.IO;
using ContactsPhone.Abstractions;
using SQLite;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContactsPhone.Services.Database))]
namespace ContactsPhone.Services
{
    /// <summary>
    /// SQLite database files in the app's data folder.
    /// </summary>
    public class Database : IDatabase
    {
        public SQLiteConnection Connect(string dbFileName, out bool justCreated)
        {
            var fileName = GetFileName(dbFileName);
            // This check runs before the connection is opened, because opening it creates a
            // missing file, and after that File.Exists would be true.
            justCreated = !File.Exists(fileName);
            return new SQLiteConnection(fileName);
        }

        public string GetFileName(string baseFileName)
        {
            return Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, baseFileName);
        }

        public bool DatabaseExists(string baseFileName)
        {
            return File.Exists(GetFileName(baseFileName));
        }
    }
}
