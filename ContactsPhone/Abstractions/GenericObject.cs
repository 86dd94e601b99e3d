/*
 * A concrete, member-less SyncedObject, so it carries only the synced-record columns.
 */
namespace ContactsPhone.Abstractions
{
	public class GenericObject : SyncedObject
	{
	}
}
