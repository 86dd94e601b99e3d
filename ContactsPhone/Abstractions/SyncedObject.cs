/*
 * Base for SQLite-mapped records: LocalId is the auto-incremented primary key, alongside a
 * nullable ServerId and int flags for active and dirty state.
 */
using SQLite;

namespace ContactsPhone.Abstractions
{
	public abstract class SyncedObject : IDBObject
	{
		[PrimaryKey, AutoIncrement]
		public long LocalId { get; set; }
		public long? ServerId { get; set; }
		public int IsActive { get; set; }
		public int IsDirty { get; set; }
	}
}
