/*
 * Base class that gives each database wrapper its SQLite connection and generic helpers for table
 * creation, reads, upserts, deletes and transactions. Each helper that touches the connection
 * takes the static locker, except TableExists, which runs inside CreateTableIfNotExist's lock.
 * That lock is shared by all instances and subclasses, so calls from any thread run one at a time.
 * Rows are matched by LocalId through the IDBObject constraint. SaveObjectSql builds its own
 * INSERT or UPDATE by reflection for SyncedObject types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using ContactsPhone.Abstractions;
using SQLite;
using ContactsPhone.Classes;
using Plugin.SimpleLogger;

namespace ContactsPhone.DAL
{
    public abstract class GenericDatabase
    {
        /// <summary>
        /// Static, so one lock covers every GenericDatabase instance and subclass, not just one
        /// connection.
        /// </summary>
        protected static object locker = new object();

        protected SQLiteConnection database;

        /// <summary>
        /// Looks up sqlite_master by the CLR type name; it takes no lock of its own.
        /// </summary>
        protected bool TableExists<T>()
        {
            var cmd = database.CreateCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=?", typeof(T).Name);
            string result = cmd.ExecuteScalar<string>();

            return !(result == null);
        }

        protected void CreateTableIfNotExist<T>()
        {
            lock (locker)
            {
                if (!TableExists<T>())
                {
                    database.CreateTable<T>();
                }
            }
        }

        /// <summary>
        /// Closes and disposes the connection, clears the field and returns true; a second call
        /// finds null and also returns true. If closing throws, the error is logged and false is
        /// returned.
        /// </summary>
        public bool CloseConnection()
        {
            lock (locker)
            {
                try
                {
                    if (database != null)
                    {
                        database.Close();
                        database.Dispose();
                        database = null;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    CrossSimpleLogger.Current.Error("CloseConnection", e);
                    return false;
                }
            }
        }

        public List<T> GetObjects<T>() where T : IDBObject, new()
        {
            lock (locker)
            {
                return database.Table<T>().ToList();
            }
        }

        public T GetObject<T>(long id) where T : IDBObject, new()
        {
            lock (locker)
            {
                // Reads the whole table into memory and returns the first row with that LocalId,
                // or default(T) when none matches.
                return database.Table<T>().ToList().FirstOrDefault(x => x.LocalId == id);
            }
        }

        public int DeleteObject<T>(long id) where T : IDBObject, new()
        {
            lock (locker)
            {
                // Deletes by primary key and returns the number of rows removed, 0 when the id is
                // absent.
                return database.Delete<T>(id);
            }
        }

        public int DeleteObjects<T>() where T : IDBObject, new()
        {
            lock (locker)
            {
                return database.DeleteAll<T>();
            }
        }

        /// <summary>
        /// Upsert by LocalId: the whole table is read to look for a row with the same LocalId. An
        /// object with LocalId 7 updates row 7 when that row exists and is inserted otherwise.
        /// </summary>
        public int SaveObject<T>(T obj) where T : IDBObject, new()
        {
            lock (locker)
            {
                var tmpObj = database.Table<T>().ToList().FirstOrDefault(x => x.LocalId == obj.LocalId);

                if (tmpObj != null)
                {
                    return database.Update(obj);
                }
                else
                {
                    return database.Insert(obj);
                }
            }
        }

        /// <summary>
        /// The lock covers only the BEGIN call; statements between Begin and Commit each take the
        /// lock separately.
        /// </summary>
        public void BeginTransaction()
        {
            lock (locker)
            {
                database.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            lock (locker)
            {
                database.Commit();
            }
        }

        public void RollbackTransaction()
        {
            lock (locker)
            {
                database.Rollback();
            }
        }

        /// <summary>
        /// The type name goes straight into the SQL as the table name; only the LocalId column is
        /// mapped into GenericObject.
        /// </summary>
        public bool ObjectExists(string objectTypeName, long id)
        {
            lock (locker)
            {
                var tmp = database.Query<GenericObject>("SELECT LocalId From " + objectTypeName + " WHERE LocalId = ?", id);
                return tmp.Count > 0;
            }
        }

        /// <summary>
        /// Builds an INSERT or UPDATE from the properties declared on the object's runtime type,
        /// then appends the base columns IsActive, IsDirty and ServerId. Values are added to fields
        /// in the same order as their placeholders.
        /// </summary>
        public long SaveObjectSql<T>(T obj) where T : SyncedObject, new()
        {
            string cmd = "";
            var fields = new List<object>();

            var type = obj.GetType();
            // The existence check takes the lock on its own, separately from the write below.
            var exists = ObjectExists(type.Name, obj.LocalId);
            if (exists)
            {
                cmd = "UPDATE " + type.Name + " SET ";
                // DeclaredProperties leaves out inherited properties, so the base columns are
                // added by hand after this loop.
                foreach (var p in type.GetTypeInfo().DeclaredProperties)
                {
                    cmd = cmd + string.Format("{0} = ?, ", p.Name);
                    fields.Add(p.GetValue(obj));
                }
                fields.Add(obj.IsActive);
                fields.Add(obj.IsDirty);
                fields.Add(obj.ServerId);
                fields.Add(obj.LocalId);
                // For an AccountFull this gives UPDATE AccountFull SET Name = ?, NativeDeviceId =
                // ?,  IsActive = ?, IsDirty = ?, ServerId = ? WHERE LocalId = ?, with LocalId as
                // the last parameter.
                cmd = cmd + " IsActive = ?, IsDirty = ?, ServerId = ? WHERE LocalId = ?";
            }
            else
            {
                var properties = type.GetTypeInfo().DeclaredProperties;
                // For an AccountFull this starts INSERT INTO AccountFull(Name,NativeDeviceId,
                // IsActive, IsDirty, ServerId) VALUES ( and the code below closes it with five
                // placeholders.
                cmd = "INSERT INTO " + type.Name + "(" + string.Join(",", properties.Select(p => p.Name)) + ", IsActive, IsDirty, ServerId) VALUES (";
                foreach (var p in properties)
                {
                    cmd = cmd + "?,";
                    fields.Add(p.GetValue(obj));
                }
                fields.Add(obj.IsActive);
                fields.Add(obj.IsDirty);
                fields.Add(obj.ServerId);
                cmd = cmd + "?,?,?)";
            }
            
            lock (locker)
            {
                // The write and the rowid query share one lock, so no other insert on the shared
                // connection can come between them.
                database.Execute(cmd, fields.ToArray());

                if (exists)
                {
                    return obj.LocalId;
                }

                // The new rowid is stored on obj in full, while the return value passes through
                // Convert.ToInt32, which throws OverflowException above Int32.MaxValue.
                GenericObject go = database.Query<GenericObject>("SELECT last_insert_rowid() as LocalId").FirstOrDefault();
                obj.LocalId = go.LocalId;
                return Convert.ToInt32(go.LocalId);
            }
        }
    }
}
