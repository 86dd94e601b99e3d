/*
 * Key and value pair row; LocalId is a primary key without auto-increment, so it must be supplied
 * before insert.
 */
using ContactsPhone.Abstractions;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class Settings : IDBObject
    {
        [PrimaryKey]
        public long LocalId { get; set; }
        [MaxLength(20)]
        public string Key { get; set; }
        [MaxLength(255)]
        public string Value { get; set; }

    }
}
