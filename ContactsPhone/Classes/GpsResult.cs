/*
 * Lists the outcomes a GPS lookup can report, with OK as zero.
 */
namespace ContactsPhone.Classes
{
	public enum GpsResult
	{
		OK = 0,
		Cancelled = 1,
		Failed = 1
	}
}
