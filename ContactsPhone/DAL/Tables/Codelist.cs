/*
 * Local row for one codelist item, keyed by an auto-increment LocalId, with CodelistId naming its
 * list and ServerId holding the item's server id. It implements IDBObject directly, so it has none
 * of SyncedObject's IsActive, IsDirty or sync columns.
 */
using System;
using ContactsPhone.Abstractions;
using SQLite;
using ContactsPhone.DTO;

namespace ContactsPhone.DAL.Tables
{
    public class Codelist : IDBObject
    {
        [PrimaryKey, AutoIncrement]
        public long LocalId { get; set; }
        [Indexed]
        public string CodelistId { get; set; }
        [Indexed]
        public long ServerId { get; set; }
        [MaxLength(255)]
        public string Title { get; set; }
        public long CategoryId { get; set; }
        [MaxLength(255)]
        public string CategoryName { get; set; }

        /// <summary>
        /// Convert.ToInt64 turns a null Id or CategoryId into 0.
        /// </summary>
        public static Codelist LoadFromDTO(string clIdentifier, GenericCodelistItem item)
        {
            return new Codelist() { CodelistId = clIdentifier, ServerId = Convert.ToInt64(item.Id), Title = item.Title, CategoryId = Convert.ToInt64(item.CategoryId), CategoryName = item.CategoryName };
        }
    }
}
