/*
 * Declares a contract for reading the app's version name and version code as strings.
 */
namespace ContactsPhone.Abstractions
{
	public interface IAppInfo
	{
		string GetVersionName();
		string GetVersionCode();
	}
}
