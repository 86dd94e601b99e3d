/*
 * Declares a contract for records exposing a settable long LocalId, which SyncedObject maps as its
 * primary key.
 */
namespace ContactsPhone.Abstractions
{
	public interface IDBObject
	{
		long LocalId { get; set; }
	}
}
