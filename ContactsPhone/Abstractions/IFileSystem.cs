/*
 * Declares file operations that code obtains through DependencyService, as ZipManager does:
 * loading and saving text or bytes, deleting, naming temporary files, finding files by mask,
 * zipping and copying.
 */
using System.Collections.Generic;


namespace ContactsPhone.Abstractions
{
    public interface IFileSystem
	{
		string GetTemporaryFileName(string prefix, string extension);
        string LoadFromTextFile(string filename);
        bool SaveToTextFile(string filename, string content);
        byte[] LoadFromFile(string filename);
        bool SaveToFile(string filename, byte[] content);
        bool DeleteFile(string filename);
		IEnumerable<string> FindFiles(string mask);
		void ZipFiles(IEnumerable<string> files, string targetFile);
		void CopyFile(string source, string target);
    }
}
