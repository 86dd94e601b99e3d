/*
 * Wraps a local SQLite contacts database reached through the platform IDatabase service, with
 * save, delete and query methods for contacts, their phones, addresses and search terms, and for
 * accounts. An instance comes only from TryCreate, which returns null unless the database file
 * already exists; the private constructor then connects and stores the connection in the inherited
 * database field. The hand-written queries run inside lock(locker), so two of them never run on
 * the connection at once. DropDatabase closes the connection, deletes the file and raises
 * OnDatabaseDropped only when the deletion succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ContactsPhone.Abstractions;
using ContactsPhone.DAL.Tables;
using Plugin.SimpleLogger;
using SQLite;
using Xamarin.Forms;

namespace ContactsPhone.DAL
{
    public class CrmContactsDatabase : GenericDatabase
    {
        /// <summary>
        /// TryCreate, the constructor and GetFullDatabaseFileName all pass this same name to the
        /// platform service, so they refer to one file.
        /// </summary>
        private const string DatabaseFileName = "CRM_Contacts.db3";

        /// <summary>
        /// Never creates an empty database: a missing file gives null, so callers must check for
        /// null before use.
        /// </summary>
        public static CrmContactsDatabase TryCreate()
        {
            bool dbExists = DependencyService.Get<IDatabase>().DatabaseExists(DatabaseFileName);
            if (!dbExists)
            {
                return null;
            }
            else
            {
                return new CrmContactsDatabase();
            }
        }

        public delegate void DatabaseDropped();
        /// <summary>
        /// Raised only after the file was actually deleted; a failed close, a failed deletion or an
        /// exception leaves it unraised.
        /// </summary>
        public event DatabaseDropped OnDatabaseDropped;

        /// <summary>
        /// Returns false without touching the file when the connection cannot be closed; exceptions
        /// from path lookup or deletion are logged and also reported as false.
        /// </summary>
        public bool DropDatabase()
        {
            // The connection is closed before the file is deleted, so the file is not removed
            // while this instance still has it open.
            var res = CloseConnection();
            if (!res)
            {
                return false;
            }

            try
            {
                string dbName = GetFullDatabaseFileName();
                bool del = DependencyService.Get<IFileSystem>().DeleteFile(dbName);
                if (del)
                {
                    OnDatabaseDropped?.Invoke();
                }

                return del;
            }
            catch(Exception ex)
            {
                CrossSimpleLogger.Current.Error("DropDatabase", ex);
                return false;
            }
        }

        /// <summary>
        /// The out flag from Connect is discarded because TryCreate has already checked that the
        /// file exists.
        /// </summary>
        private CrmContactsDatabase()
        {
            bool databaseExists;
            database = DependencyService.Get<IDatabase>().Connect(DatabaseFileName, out databaseExists);
        }

        /// <summary>
        /// Resolves the same file name to the platform's full path; DropDatabase deletes the file
        /// at this path.
        /// </summary>
        public static string GetFullDatabaseFileName()
        {
            return DependencyService.Get<IDatabase>().GetFileName(DatabaseFileName);
        }

        /// <summary>
        /// SaveObjectSql returns a long, and Convert.ToInt32 throws OverflowException for values
        /// outside int range, such as 3000000000.
        /// </summary>
        public int SaveContactFull(ContactFull contact)
        {
            return Convert.ToInt32(SaveObjectSql(contact));
        }

        public int DeleteContactFull(long id)
        {
            return DeleteObject<ContactFull>(id);
        }

        public int DeleteContactsFull()
        {
            return DeleteObjects<ContactFull>();
        }

        /// <summary>
        /// IsActive is not filtered here, so inactive dirty rows are returned too; ServerId breaks
        /// ties between equal names.
        /// </summary>
        public List<ContactFull> GetDirtyContacts()
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE IsDirty = 1 ORDER BY LastName ASC, FirstName ASC, ServerId ASC");
                return items.ToList();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Title, active contacts only.
        /// </summary>
        public List<ContactFull> GetContactByTitle(string contactTitle)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE IsActive = 1 AND Title = ? ORDER BY LastName ASC, FirstName ASC, ServerId ASC",contactTitle);
                return items.ToList();
            }
        }

        /// <summary>
        /// Rows with a null NativeDeviceId or an empty one are excluded; inactive contacts are
        /// included.
        /// </summary>
        public List<ContactFull> GetContactsWithNativeDeviceId()
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE NativeDeviceId IS NOT NULL AND LENGTH(NativeDeviceId) > 0");
                return items.ToList();
            }
        }

        /// <summary>
        /// Looks up by LocalId whatever the IsActive state; returns null when no row matches.
        /// </summary>
        public ContactFull GetContactFull(long id)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE LocalId = ?", id);
                return items.FirstOrDefault();
            }
        }

        /// <summary>
        /// Only active rows count, so an inactive contact with this ServerId yields null.
        /// </summary>
        public ContactFull GetContactFullByServerId(long serverId)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE IsActive = 1 AND ServerId = ?", serverId);
                return items.FirstOrDefault();
            }
        }

        public int SaveContactFull_Phone(ContactFull_Phone phone)
        {
            return Convert.ToInt32(SaveObjectSql(phone));
        }

        public int DeleteContactFull_Phones()
        {
            return DeleteObjects<ContactFull_Phone>();
        }

        public int DeleteContactFull_Phone(long id)
        {
            return DeleteObject<ContactFull_Phone>(id);
        }

        /// <summary>
        /// The phones are loaded with activeOnly true, so only active phones of the parent are
        /// deleted and inactive ones remain; the result is the sum of per-row delete counts, e.g. 3
        /// for three active phones.
        /// </summary>
        public int DeleteContactFull_Phones_ByParent(long parentId)
        {
            var phones = GetContactFullPhonesByParent(parentId, true);
            int res = 0;
            foreach (var phone in phones)
            {
                res += DeleteObject<ContactFull_Phone>(phone.LocalId);
            }

            return res;
        }

        public List<ContactFull_Phone> GetContactFull_Phones()
        {
            return GetObjects<ContactFull_Phone>();
        }

        public ContactFull_Phone GetContactFull_Phone(long id)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull_Phone>("SELECT * FROM ContactFull_Phone WHERE LocalId = ?", id);
                return items.FirstOrDefault();
            }
        }

        public int SaveContactFull_Address(ContactFull_Address address)
        {
            return Convert.ToInt32(SaveObjectSql(address));
        }

        public int DeleteContactFull_Addresses()
        {
            return DeleteObjects<ContactFull_Address>();
        }

        public int DeleteContactFull_Address(long id)
        {
            return DeleteObject<ContactFull_Address>(id);
        }

        public int DeleteContactFull_Addresses_ByParent(long parentId)
        {
            var addresses = GetContactFullAddressesByParent(parentId, true);
            int res = 0;
            foreach (var address in addresses)
            {
                // LocalId is narrowed to int before the delete; a value beyond int range throws
                // OverflowException.
                res += DeleteObject<ContactFull_Address>(Convert.ToInt32(address.LocalId));
            }

            return res;
        }


        public List<ContactFull_Address> GetContactFull_Addresses()
        {
            return GetObjects<ContactFull_Address>();
        }

        public ContactFull_Address GetContactFull_Address(long id)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull_Address>("SELECT * FROM ContactFull_Address WHERE LocalId = ?", id);
                return items.FirstOrDefault();
            }
        }

        /// <summary>
        /// With activeOnly the WHERE clause becomes "IsActive = 1 AND ParentId = ?"; with false it
        /// is just "ParentId = ?".
        /// </summary>
        public List<ContactFull_Phone> GetContactFullPhonesByParent(long parentId, bool activeOnly = true)
        {
            lock (locker)
            {
                string activeCondition = "";
                if (activeOnly)
                {
                    activeCondition = " IsActive = 1 AND ";
                }

                var items = database.Query<ContactFull_Phone>("SELECT * FROM ContactFull_Phone WHERE " + activeCondition + " ParentId = ?", parentId);
                return items;
            }
        }

        public List<ContactFull_Address> GetContactFullAddressesByParent(long parentId, bool activeOnly = true)
        {
            lock (locker)
            {
                string activeCondition = "";
                if (activeOnly)
                {
                    activeCondition = " IsActive = 1 AND ";
                }

                var items = database.Query<ContactFull_Address>("SELECT * FROM ContactFull_Address WHERE " + activeCondition + " ParentId = ?", parentId);
                return items;
            }
        }

        /// <summary>
        /// Unlike the other save methods, this one returns SaveObjectSql's long without converting
        /// it to int.
        /// </summary>
        public long SaveContactFull_SearchTerm(ContactFull_SearchTerm term)
        {
            return SaveObjectSql(term);
        }

        public int DeleteContactFull_SearchTerm(long id)
        {
            return DeleteObject<ContactFull_SearchTerm>(id);
        }

        public int DeleteContactFull_SearchTerms_ByParent(long parentId)
        {
            var terms = GetContactFullSearchTermsByParent(parentId, true);
            int res = 0;
            foreach (var term in terms)
            {
                res += DeleteObject<ContactFull_SearchTerm>(Convert.ToInt32(term.LocalId));
            }

            return res;
        }

        /// <summary>
        /// Returns every term row, inactive ones included.
        /// </summary>
        public List<ContactFull_SearchTerm> GetContactFullSearchTerms()
        {
            lock (locker)
            {
                var items = database.Query<ContactFull_SearchTerm>("SELECT * FROM ContactFull_SearchTerm");
                return items;
            }
        }

        public List<ContactFull_SearchTerm> GetContactFullSearchTermsByParent(long parentId, bool activeOnly = true)
        {
            lock (locker)
            {
                string activeCondition = "";
                if (activeOnly)
                {
                    activeCondition = " IsActive = 1 AND ";
                }

                var items = database.Query<ContactFull_SearchTerm>("SELECT * FROM ContactFull_SearchTerm WHERE " + activeCondition + " ParentId = ?", parentId);
                return items;
            }
        }

        /// <summary>
        /// Both ParentId and CategoryName must match exactly; a null categoryName compares with "="
        /// and so matches no row.
        /// </summary>
        public List<ContactFull_SearchTerm> GetContactFullSearchTermsByParentAndCategory(long parentId, string categoryName, bool activeOnly = true)
        {
            lock (locker)
            {
                string activeCondition = "";
                if (activeOnly)
                {
                    activeCondition = " IsActive = 1 AND ";
                }

                var items = database.Query<ContactFull_SearchTerm>("SELECT * FROM ContactFull_SearchTerm WHERE " + activeCondition + " ParentId = ? AND CategoryName = ?", parentId, categoryName);
                return items;
            }

        }

        /// <summary>
        /// Prefix match: mask "Sm" becomes "Sm%". Any % or _ in the mask also acts as a wildcard.
        /// </summary>
        public List<ContactFull> GetContactsStartingWith(string mask)
        {
            lock (locker)
            {
                var items = database.Query<ContactFull>("SELECT * FROM ContactFull WHERE LastName LIKE ? AND IsActive = 1 ORDER BY LastName ASC, FirstName ASC, ServerId ASC", mask + "%");
                return items;
            }
        }


        /// <summary>
        /// Lowercases the mask and compares it with the lowercased first or last name as a
        /// substring: "Ann" becomes "%ann%" and matches "Joanne". A null mask throws at ToLower.
        /// The left join adds the number of active phones per contact; a contact with no phones
        /// gets a null PhonesCnt. The unqualified IsActive refers to the contact, because the
        /// subquery exposes only ParentId and PhonesCnt.
        /// </summary>
        public List<ContactFullWithPhonesCnt> GetContactsContaining(string mask)
        {
            lock (locker)
            {
                mask = mask.ToLower();
                var q =
                    "SELECT c.*, p.PhonesCnt " +
                    " FROM ContactFull c " +
                    " LEFT JOIN " +
                    " (SELECT cp.ParentId, COUNT(*) PhonesCnt FROM ContactFull_Phone cp WHERE IsActive = 1 GROUP BY cp.ParentId) p " +
                    " ON c.LocalId = p.ParentId " +
                    " WHERE IsActive = 1 AND (LOWER(c.LastName) LIKE ? OR LOWER(c.FirstName) LIKE ?) " +
                    " ORDER BY c.LastName ASC, c.FirstName ASC, c.ServerId ASC";

                CrossSimpleLogger.Current.Debug("Starting query: " + q);
                var items = database.Query<ContactFullWithPhonesCnt>(q, "%" + mask + "%", "%" + mask + "%");
                CrossSimpleLogger.Current.Debug("Query finished.");
                return items;
            }
        }

        /// <summary>
        /// Every filter is optional: an empty or null string, or an id that fails its test, adds
        /// nothing. Join fragments and where fragments collect their ? arguments in separate lists.
        /// </summary>
        public List<ContactFullWithPhonesCnt> GetContactsAdvanced(string firstname, string surname, string city, long accountId, long regionId, long referralId, string stateName, long ownerId)
        {
            lock (locker)
            {
                string where = "";
                string join = "";
                var whereArgs = new List<object>();
                var joinArgs = new List<object>();

                if (!string.IsNullOrEmpty(firstname))
                {
                    where += " AND (LOWER(c.FirstName) LIKE ?)";
                    whereArgs.Add("%" + firstname + "%");
                }
                if (!string.IsNullOrEmpty(surname))
                {
                    where += " AND (LOWER(c.Lastname) LIKE ?)";
                    whereArgs.Add("%" + surname + "%");
                }
                // The account id is spliced in as a numeric literal; a long's ToString yields only
                // digits and an optional minus sign.
                if (accountId > 0)
                {
                    where += " AND (c.AccountLocalId = " + accountId.ToString() + ")";
                }

                // This inner join drops contacts with no matching active address, and a contact
                // with several matching addresses appears several times until SELECT DISTINCT
                // merges the rows.
                if (!string.IsNullOrEmpty(city) || !string.IsNullOrEmpty(stateName))
                {
                    join += " INNER JOIN ContactFull_Address a ON a.ParentId = c.LocalId AND a.IsActive = 1 ";

                    if (!string.IsNullOrEmpty(city))
                    {
                        // The city is a prefix match: "Bos" becomes "Bos%".
                        join += " AND LOWER(a.city) like ?";
                        joinArgs.Add(city + "%");
                    }

                    if (!string.IsNullOrEmpty(stateName))
                    {
                        join += " AND a.State=?";
                        joinArgs.Add(stateName);
                    }
                }

                // OwnersIds is wrapped in commas so that whole ids match: ownerId 7 finds ",7,"
                // inside ",3,7,12," but not inside ",17,".
                if (ownerId > 0)
                {
                    where += " AND (',' || c.OwnersIds || ',' LIKE '%," + ownerId.ToString() + ",%')";
                }

                // Negative region and referral ids also join, unlike accountId and ownerId, which
                // must be positive. The two aliases regs and regs2 let both conditions apply at
                // once, so a contact needs a term row for each id.
                if (regionId != 0)
                {
                    join += " INNER JOIN ContactFull_SearchTerm regs ON regs.ServerId = " + regionId.ToString() + " AND regs.ParentId = c.LocalId";
                }
                if (referralId != 0)
                {
                    join += " INNER JOIN ContactFull_SearchTerm regs2 ON regs2.ServerId = " + referralId.ToString() + " AND regs2.ParentId = c.LocalId";
                }

                // The join text comes before WHERE in the SQL, so its ? placeholders are filled
                // first.
                var q =
                    "SELECT DISTINCT c.*, p.PhonesCnt " +
                    " FROM ContactFull c " +
                    join +
                    " LEFT JOIN " +
                    " (SELECT cp.ParentId, COUNT(*) PhonesCnt FROM ContactFull_Phone cp WHERE IsActive = 1 GROUP BY cp.ParentId) p " +
                    " ON c.LocalId = p.ParentId " +
                    " WHERE c.IsActive = 1 " + where +
                    " ORDER BY c.LastName ASC, c.FirstName ASC, c.ServerId ASC";

                CrossSimpleLogger.Current.Debug("Starting query: " + q);
                // joinArgs go before whereArgs to follow the order of the placeholders in the
                // text; reversing them would bind a name pattern to a city or state condition.
                var items = database.Query<ContactFullWithPhonesCnt>(q, joinArgs.Concat(whereArgs).ToArray());
                CrossSimpleLogger.Current.Debug("Query finished.");
                return items;
            }
        }

        /// <summary>
        /// No DISTINCT here, so a contact with two active addresses that both have coordinates
        /// appears twice, once with each address's Latitude and Longitude.
        /// </summary>
        public List<ContactFullWithPhonesCnt> GetContactsWithLocation()
        {
            lock (locker)
            {
                var q =
                    "SELECT c.*, ca.Latitude, ca.Longitude, p.PhonesCnt " +
                    " FROM ContactFull c " +
                    " INNER JOIN ContactFull_Address ca ON c.LocalId = ca.ParentId AND ca.IsActive = 1 " +
                    " LEFT JOIN " +
                    " (SELECT cp.ParentId, COUNT(*) PhonesCnt FROM ContactFull_Phone cp WHERE IsActive = 1 GROUP BY cp.ParentId) p " +
                    " ON c.LocalId = p.ParentId " +
                    " WHERE c.IsActive = 1 AND ca.Latitude IS NOT NULL AND ca.Longitude IS NOT NULL " +
                    " ORDER BY c.LastName ASC, c.FirstName ASC, c.ServerId ASC";

                CrossSimpleLogger.Current.Debug("Starting query: " + q);
                var items = database.Query<ContactFullWithPhonesCnt>(q);
                CrossSimpleLogger.Current.Debug("Query finished.");
                return items;
            }
        }


        /// <summary>
        /// SaveObject already returns an int, so no conversion is needed.
        /// </summary>
        public int SaveAccountFull(AccountFull account)
        {
            return SaveObject(account);
        }

        public int DeleteAccountFull(long id)
        {
            return DeleteObject<AccountFull>(id);
        }

        public int DeleteAccountsFull()
        {
            return DeleteObjects<AccountFull>();
        }

        public List<AccountFull> GetAccountsFull()
        {
            return GetObjects<AccountFull>();
        }

        public AccountFull GetAccountFull(long id)
        {
            return GetObject<AccountFull>(id);
        }

        /// <summary>
        /// Active rows only; returns null when no active account has this ServerId.
        /// </summary>
        public AccountFull GetAccountFullByServerId(long serverId)
        {
            lock (locker)
            {
                var items = database.Query<AccountFull>("SELECT * FROM AccountFull WHERE IsActive = 1 AND ServerId = ?", serverId);
                return items.FirstOrDefault();
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match; with duplicate names, which row comes first is not
        /// specified because there is no ORDER BY.
        /// </summary>
        public AccountFull GetAccountByName(string name)
        {
            lock (locker)
            {
                var items = database.Query<AccountFull>("SELECT * FROM AccountFull WHERE IsActive = 1 AND Name = ?", name);
                return items.FirstOrDefault();
            }
        }

        /// <summary>
        /// Prefix match on Name (mask "Ac" becomes "Ac%"), active accounts only, sorted by name.
        /// </summary>
        public List<AccountFull> GetAccountsStartingWith(string mask)
        {
            lock (locker)
            {
                var items = database.Query<AccountFull>("SELECT * FROM AccountFull WHERE IsActive = 1 AND Name LIKE ? ORDER BY Name", mask + "%");
                return items;
            }
        }

    }
}
