/*
 * Declares a contract for opening a SQLite connection by file name, reporting whether the file was
 * just created, and checking that a database exists.
 */
using SQLite;

namespace ContactsPhone.Abstractions
{
	public interface IDatabase
	{
		SQLiteConnection Connect(string dbFileName, out bool justCreated);
		string GetFileName(string baseFileName);
		bool DatabaseExists(string baseFileName);
	}
}
