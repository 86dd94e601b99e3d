/*
 * Wraps System.IO for the app: it reads and writes whole files, deletes, copies, lists and zips
 * them, and names temporary files. Apart from FindFiles, every method takes the paths exactly as
 * given. Exceptions from System.IO reach the caller, so a true result from the save methods only
 * means that nothing threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ContactsPhone.Abstractions;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContactsPhone.Services.FileSystem))]
namespace ContactsPhone.Services
{
    /// <summary>
    /// File access on the device. Temporary files go to the temp folder under the app's data
    /// folder; a mask of FindFiles is relative to the app's data folder.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public const string TemporaryFolder = "temp";

        private static string DataFolder => Xamarin.Essentials.FileSystem.AppDataDirectory;

        public string GetTemporaryFileName(string prefix, string extension)
        {
            // CreateDirectory also succeeds when the folder already exists, so each call makes
            // sure the folder is there. The GUID in "N" form is 32 hex digits, so ("log", "zip")
            // gives temp/log_ followed by those digits, then ".zip".
            var folder = Directory.CreateDirectory(Path.Combine(DataFolder, TemporaryFolder)).FullName;
            return Path.Combine(folder, $"{prefix}_{Guid.NewGuid():N}.{extension}");
        }

        public string LoadFromTextFile(string filename)
        {
            return File.ReadAllText(filename);
        }

        public bool SaveToTextFile(string filename, string content)
        {
            File.WriteAllText(filename, content);
            return true;
        }

        public byte[] LoadFromFile(string filename)
        {
            return File.ReadAllBytes(filename);
        }

        public bool SaveToFile(string filename, byte[] content)
        {
            File.WriteAllBytes(filename, content);
            return true;
        }

        public bool DeleteFile(string filename)
        {
            // A missing file gives false. This is the only case that returns false; other failures
            // throw.
            if (!File.Exists(filename))
                return false;
            File.Delete(filename);
            return true;
        }

        public IEnumerable<string> FindFiles(string mask)
        {
            var folder = Path.Combine(DataFolder, Path.GetDirectoryName(mask));
            return Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(mask)) : new string[0];
        }

        public void ZipFiles(IEnumerable<string> files, string targetFile)
        {
            // Create mode makes a new archive, so a target file that already exists makes
            // ZipFile.Open throw. Each entry is named by file name only.
            using (var zip = ZipFile.Open(targetFile, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // The database file may be open, so it is read with sharing allowed.
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                        source.CopyTo(entry);
                }
            }
        }

        public void CopyFile(string source, string target)
        {
            // The last argument lets the copy replace a target that already exists.
            File.Copy(source, target, true);
        }
    }
}
