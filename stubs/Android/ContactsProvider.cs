// Stand-in for Android's contacts provider (no device here): raw contacts, contacts, data rows,
// groups and accounts, kept in memory and saved as JSON under the data folder
// (CONTACTSPHONE_DATA, else the user's local application data folder/ContactsPhone), so what one
// run puts on the "device" is there in the next. Selections of the form "col=? AND col=?" are
// evaluated against the rows. Accounts come from DEVICE_ACCOUNTS ("name:type;name:type").
// Only the members that Plugin.JmContacts calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Android.Net
{
    /// <summary>
    /// Android's Uri is abstract and is made by Uri.Parse. This one is built with new and keeps its
    /// text as given. LastPathSegment is simply the text after the last slash, with no query or
    /// fragment split off.
    /// </summary>
    public class Uri
    {
        readonly string uri;
        public Uri(string uri) { this.uri = uri; }
        public string LastPathSegment => uri.Substring(uri.LastIndexOf('/') + 1);
        public override string ToString() => uri;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int Count { get; }
        int ColumnCount { get; }
        bool MoveToNext();
        string GetColumnName(int columnIndex);
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        void Close();
    }

    class Cursor : ICursor
    {
        readonly string[] columns;
        readonly List<string[]> rows;
        int position = -1;
        bool closed;

        public Cursor(string[] columns, List<string[]> rows) { this.columns = columns; this.rows = rows; }
        public int Count => rows.Count;
        public int ColumnCount => columns.Length;
        public bool MoveToNext() => closed ? throw new InvalidOperationException("The cursor is closed.") : ++position < rows.Count;
        public void Close() => closed = true;
        public string GetColumnName(int columnIndex) => columns[columnIndex];
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public string GetString(int columnIndex) => rows[position][columnIndex];
        public int GetInt(int columnIndex) => int.TryParse(GetString(columnIndex), out var value) ? value : 0;
    }
}

namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();
    }
}

namespace Android.Accounts
{
    public class Account
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class AccountManager
    {
        public static AccountManager Get(Android.Content.Context context) => new AccountManager();

        public Account[] GetAccounts()
        {
            var setting = Environment.GetEnvironmentVariable("DEVICE_ACCOUNTS") ?? "";
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(':'))
                .Select(parts => new Account { Name = parts[0], Type = parts.Length > 1 ? parts[1] : "" })
                .ToArray();
        }
    }
}

namespace Android.Content
{
    using Android.Database;

    public class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class CursorLoader
    {
        readonly Android.Net.Uri uri;
        readonly string[] projection;
        readonly string selection;
        readonly string[] selectionArgs;

        /// <summary>
        /// sortOrder is accepted but never stored, so rows always come back in insertion order,
        /// unlike Android, which sorts by it.
        /// </summary>
        public CursorLoader(Context context, Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            this.uri = uri;
            this.projection = projection;
            this.selection = selection;
            this.selectionArgs = selectionArgs;
        }

        public object LoadInBackground()
        {
            var store = DeviceStore.Load();
            var table = DeviceStore.TableOf(uri);
            var columns = projection ?? DeviceStore.Columns[table];
            var rows = store.Select(table, selection, selectionArgs)
                .Select(row => columns.Select(column => row.TryGetValue(column, out var value) ? value : null).ToArray())
                .ToList();
            return new Cursor(columns, rows);
        }
    }

    public class ContentProviderResult
    {
        public Android.Net.Uri Uri { get; internal set; }
        public int? Count { get; internal set; }
    }

    public class ContentProviderOperation
    {
        internal enum Kind { Insert, Update, Delete }

        internal Kind OperationKind;
        internal Android.Net.Uri Uri;
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
        internal Dictionary<string, int> BackReferences = new Dictionary<string, int>();
        internal string Selection;
        internal string[] SelectionArgs;

        public static Builder NewInsert(Android.Net.Uri uri) => new Builder(Kind.Insert, uri);
        public static Builder NewUpdate(Android.Net.Uri uri) => new Builder(Kind.Update, uri);
        public static Builder NewDelete(Android.Net.Uri uri) => new Builder(Kind.Delete, uri);

        public class Builder : IDisposable
        {
            readonly ContentProviderOperation operation = new ContentProviderOperation();

            internal Builder(Kind kind, Android.Net.Uri uri)
            {
                operation.OperationKind = kind;
                operation.Uri = uri;
            }

            public Builder WithValue(string key, object value)
            {
                operation.Values[key] = value?.ToString();
                return this;
            }

            public Builder WithValueBackReference(string key, int previousResult)
            {
                operation.BackReferences[key] = previousResult;
                return this;
            }

            public Builder WithSelection(string selection, string[] selectionArgs)
            {
                operation.Selection = selection;
                operation.SelectionArgs = selectionArgs;
                return this;
            }

            public ContentProviderOperation Build() => operation;

            public void Dispose() { }
        }
    }

    public class ContentResolver
    {
        /// <summary>
        /// The authority argument is ignored: each operation's table comes only from the last
        /// segment of its Uri, whereas Android picks the provider by the authority.
        /// </summary>
        public ContentProviderResult[] ApplyBatch(string authority, IList<ContentProviderOperation> operations)
        {
            var store = DeviceStore.Load();
            var results = new List<ContentProviderResult>();
            foreach (var operation in operations)
            {
                var values = new Dictionary<string, string>(operation.Values);
                foreach (var reference in operation.BackReferences)
                    values[reference.Key] = results[reference.Value].Uri.LastPathSegment;
                var table = DeviceStore.TableOf(operation.Uri);
                switch (operation.OperationKind)
                {
                    case ContentProviderOperation.Kind.Insert:
                        results.Add(new ContentProviderResult { Uri = new Android.Net.Uri(operation.Uri + "/" + store.Insert(table, values)) });
                        break;
                    case ContentProviderOperation.Kind.Update:
                        results.Add(new ContentProviderResult { Count = store.Update(table, operation.Selection, operation.SelectionArgs, values) });
                        break;
                    default:
                        results.Add(new ContentProviderResult { Count = store.Delete(table, operation.Selection, operation.SelectionArgs) });
                        break;
                }
            }
            store.Save();
            return results.ToArray();
        }
    }

    /// <summary>The provider's tables; each row maps column names to values as text.</summary>
    class DeviceStore
    {
        public static readonly Dictionary<string, string[]> Columns = new Dictionary<string, string[]>
        {
            ["raw_contacts"] = new[] { "_id", "contact_id", "account_name", "account_type", "deleted" },
            ["contacts"] = new[] { "_id", "name_raw_contact_id" },
            ["data"] = new[] { "_id", "raw_contact_id", "mimetype" }.Concat(Enumerable.Range(1, 15).Select(i => "data" + i)).ToArray(),
            ["groups"] = new[] { "_id", "account_name", "account_type", "title", "favorites", "group_is_read_only", "deleted" },
        };
        static readonly string[] ZeroDefaults = { "deleted", "favorites", "group_is_read_only" };

        public Dictionary<string, List<Dictionary<string, string>>> Tables { get; set; } =
            Columns.Keys.ToDictionary(table => table, table => new List<Dictionary<string, string>>());
        public long LastId { get; set; }

        static string FileName
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("CONTACTSPHONE_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ContactsPhone");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "device-contacts.json");
            }
        }

        public static DeviceStore Load() =>
            File.Exists(FileName) ? JsonConvert.DeserializeObject<DeviceStore>(File.ReadAllText(FileName)) : new DeviceStore();

        public void Save() => File.WriteAllText(FileName, JsonConvert.SerializeObject(this));

        public static string TableOf(Android.Net.Uri uri) => uri.LastPathSegment;

        public IEnumerable<Dictionary<string, string>> Select(string table, string selection, string[] selectionArgs)
        {
            if (string.IsNullOrEmpty(selection))
                return Tables[table].ToList();
            var conditions = selection.Split(new[] { " AND " }, StringSplitOptions.None);
            if (conditions.Length != selectionArgs.Length || conditions.Any(condition => !condition.EndsWith("=?")))
                throw new NotSupportedException("Selection not supported by the device stand-in: " + selection);
            var columns = conditions.Select(condition => condition.Substring(0, condition.Length - 2).Trim()).ToArray();
            return Tables[table].Where(row => columns.Select((column, i) => row.TryGetValue(column, out var value) && value == selectionArgs[i]).All(match => match)).ToList();
        }

        public long Insert(string table, Dictionary<string, string> values)
        {
            // Each new raw contact gets a contacts row of its own and never joins another, unlike
            // Android, which may aggregate several raw contacts into one contact.
            var row = Columns[table].ToDictionary(column => column, column => ZeroDefaults.Contains(column) ? "0" : null);
            SetValues(table, row, values);
            // Ids come from one counter shared by all four tables, unlike Android, where each
            // table numbers its own rows. So here a raw contact and its contact never have the
            // same id.
            row["_id"] = (++LastId).ToString();
            if (table == "raw_contacts")
                row["contact_id"] = Insert("contacts", new Dictionary<string, string> { ["name_raw_contact_id"] = row["_id"] }).ToString();
            Tables[table].Add(row);
            return long.Parse(row["_id"]);
        }

        public int Update(string table, string selection, string[] selectionArgs, Dictionary<string, string> values)
        {
            var rows = Select(table, selection, selectionArgs).ToList();
            foreach (var row in rows)
                SetValues(table, row, values);
            return rows.Count;
        }

        public int Delete(string table, string selection, string[] selectionArgs)
        {
            var rows = Select(table, selection, selectionArgs).ToList();
            foreach (var row in rows)
            {
                // The raw contact is removed outright, along with its data rows and its contact.
                // Android, for a caller that is not a sync adapter, only sets deleted to 1 and
                // keeps the row until a sync removes it.
                Tables[table].Remove(row);
                if (table == "raw_contacts")
                {
                    Tables["data"].RemoveAll(data => data["raw_contact_id"] == row["_id"]);
                    Tables["contacts"].RemoveAll(contact => contact["_id"] == row["contact_id"]);
                }
            }
            return rows.Count;
        }

        static void SetValues(string table, Dictionary<string, string> row, Dictionary<string, string> values)
        {
            foreach (var value in values)
            {
                if (!Columns[table].Contains(value.Key))
                    throw new ArgumentException($"Unknown column {value.Key} in {table}");
                row[value.Key] = value.Key == "_id" ? row[value.Key] : value.Value;
            }
        }
    }
}
