/*
 * Local synced row for an account, holding an indexed Name and a NativeDeviceId, with lengths
 * capped by sqlite-net attributes.
 */
using ContactsPhone.Abstractions;
using SQLite;
using ContactsPhone.DTO;

namespace ContactsPhone.DAL.Tables
{
    public class AccountFull : SyncedObject
    {
        [MaxLength(500)]
        [Indexed]
        public string Name { get; set; }
        [MaxLength(100)]
        public string NativeDeviceId { get; set; }
    }
}
