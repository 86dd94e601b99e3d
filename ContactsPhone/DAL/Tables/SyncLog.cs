/*
 * Log row with an event time, object name and message; LocalId is assigned by the database on
 * insert through auto-increment.
 */
using ContactsPhone.Abstractions;
using SQLite;
using System;

namespace ContactsPhone.DAL.Tables
{
    public class SyncLog : IDBObject
    {
        [PrimaryKey, AutoIncrement]
        public long LocalId { get; set; }
        public DateTime EventDate { get; set; }
        public string ObjectName { get; set; }
        public string Message { get; set; }

    }
}
