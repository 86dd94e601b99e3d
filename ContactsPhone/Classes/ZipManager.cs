/*
 * Builds a zip archive entirely in memory from files read through IFileSystem, then writes the
 * finished bytes to the target path in a single save. The single-file overload wraps its path in a
 * list and delegates to the list overload.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ContactsPhone.Abstractions;
using Xamarin.Forms;

namespace ContactsPhone.Classes
{
    public class ZipManager
    {
        /// <summary>
        /// Each file is stored under its path as the entry name, with the file's contents.
        /// </summary>
        public void CreateZipFile(string targetPath, IEnumerable<string> files)
        {
            byte[] outputContents = null;
            using (var memoryStream = new MemoryStream())
            {
                using (ZipArchive zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        // Each file is read fully into memory before being copied into its entry.
                        byte[] fileContents = DependencyService.Get<IFileSystem>().LoadFromFile(file);
                        using (Stream entryStream = zipArchive.CreateEntry(file, CompressionLevel.Optimal).Open())
                        {
                            entryStream.Write(fileContents, 0, fileContents.Length);
                        }
                    }
                }
                // This runs after the ZipArchive is disposed, because disposing it writes the
                // central directory; reading the stream earlier would give an incomplete archive.
                outputContents = memoryStream.ToArray();
            }
            _ = DependencyService.Get<IFileSystem>().SaveToFile(targetPath, outputContents);
        }
        public void CreateZipFile(string targetPath, string sourceFile)
        {
            List<string> files = new List<string>
			{
				sourceFile
			};
            CreateZipFile(targetPath, files);
        }
    }
}
