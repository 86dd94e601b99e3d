/*
 * Keeps the app's shared local SQLite store of calendar events, codelists, users, settings and
 * sync logs, on top of the locking helpers of GenericDatabase. The constructor opens the file
 * through the platform IDatabase service and then creates any missing table, so later calls can
 * rely on the schema. Most methods are thin typed wrappers over the generic helpers. The settings
 * accessors read rows keyed by fixed LocalId constants and apply defaults when a row is missing or
 * empty. RefreshStaticContent downloads codelists and users from the API and replaces the local
 * copies, each inside its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContactsPhone.Abstractions;
using ContactsPhone.Classes;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using Plugin.SimpleLogger;
using Plugin.SimpleLogger.Abstractions;
using Xamarin.Forms;
using Setting = ContactsPhone.DAL.Tables.Settings;

namespace ContactsPhone.DAL
{
    public class CrmGeneralDatabase : GenericDatabase
    {
        /// <summary>
        /// File name handed to the platform service, which resolves it to the file on the device;
        /// the constructor and GetFullDatabaseFileName both use it, so they point at the same file.
        /// </summary>
        private const string DatabaseFileName = "CRM_General.db3";

        public CrmGeneralDatabase()
        {
            bool databaseExists;
            // The connection must be set before EnsureDatabase runs, because table creation goes
            // through this field.
            database = DependencyService.Get<IDatabase>().Connect(DatabaseFileName, out databaseExists);

            EnsureDatabase();
        }

        /// <summary>
        /// Resolves the path through the platform service without opening a connection, so it works
        /// before any instance exists.
        /// </summary>
        public static string GetFullDatabaseFileName()
        {
            return DependencyService.Get<IDatabase>().GetFileName(DatabaseFileName);
        }

        /// <summary>
        /// A table is created only when sqlite_master has no table of that type's name; existing
        /// tables are left exactly as they are, so this step adds no columns to them.
        /// </summary>
        private void EnsureDatabase()
        {
            CreateTableIfNotExist<CalendarEvent>();
            CreateTableIfNotExist<Codelist>();
            CreateTableIfNotExist<User>();
            CreateTableIfNotExist<Setting>();
            CreateTableIfNotExist<SyncLog>();
        }
        #region "CalendarEvent"

        public int SaveCalendarEvent(CalendarEvent sevent)
        {
            return SaveObject(sevent);
        }

        public List<CalendarEvent> GetCalendarEvents()
        {
            return GetObjects<CalendarEvent>();
        }

        public CalendarEvent GetCalendarEvent(long id)
        {
            return GetObject<CalendarEvent>(id);
        }

        public int DeleteCalendarEvent(long id)
        {
            return DeleteObject<CalendarEvent>(id);
        }

        /// <summary>
        /// Removes every event whose ParentId equals the given local id in one statement and
        /// returns the number of rows deleted, zero when the parent has no children.
        /// </summary>
        public int DeleteChildrenCalendarEvents(long parentEventId)
        {
            lock (locker)
            {
                return database.Execute("DELETE FROM CalendarEvent WHERE ParentId = ?", parentEventId);
            }
        }

        /// <summary>
        /// Chooses between a hard delete and a soft delete from the LocalId and ServerId pair,
        /// working through App.GeneralDatabase.
        /// </summary>
        public void RequestCalendarEventRemoval(CalendarEvent evt)
        {
            // The event never reached the server (ServerId null or 0), so its row and its children
            // are deleted outright.
            if (evt.LocalId > 0 && (evt.ServerId == 0 || evt.ServerId == null))
            {
                App.GeneralDatabase.DeleteCalendarEvent(Convert.ToInt32(evt.LocalId));
                App.GeneralDatabase.DeleteChildrenCalendarEvents(Convert.ToInt64(evt.LocalId));
                return;
            }
            // The event is known both locally and on the server, so it stays as a row with
            // IsActive 0 and only its children are deleted.
            if (evt.LocalId > 0 && evt.ServerId != null && evt.ServerId > 0)
            {
                evt.IsActive = 0;
                App.GeneralDatabase.SaveCalendarEvent(evt);
                App.GeneralDatabase.DeleteChildrenCalendarEvents(Convert.ToInt64(evt.LocalId));
                return;
            }
            // The event has a ServerId but no local row; saving it with IsActive 0 inserts it
            // unless a row with LocalId 0 already exists. Any other combination, such as LocalId 0
            // with no ServerId, changes nothing.
            if (evt.LocalId == 0 && evt.ServerId != null && evt.ServerId > 0)
            {
                evt.IsActive = 0;
                App.GeneralDatabase.SaveCalendarEvent(evt);
            }
        }
        #endregion
        #region "Codelist"
        public List<Codelist> GetCodelists()
        {
            return GetObjects<Codelist>();
        }

        /// <summary>
        /// Loads the whole Codelist table and filters in memory; CodelistId matches ignoring case
        /// under the current culture, so "communicationmedium" and "CommunicationMedium" find the
        /// same rows.
        /// </summary>
        public List<Codelist> GetCodelistByName(string codelistId)
        {
            return GetObjects<Codelist>().Where(record => string.Compare(record.CodelistId, codelistId, StringComparison.CurrentCultureIgnoreCase) == 0).ToList();
        }

        /// <summary>
        /// Same in-memory filter, and CategoryName must also match ignoring case; a null argument
        /// matches only rows whose field is null.
        /// </summary>
        public List<Codelist> GetCodelistByNameAndCategory(string codelistId, string categoryName)
        {
            return GetObjects<Codelist>().Where(record => string.Compare(record.CodelistId, codelistId, StringComparison.CurrentCultureIgnoreCase) == 0 && string.Compare(record.CategoryName, categoryName, StringComparison.CurrentCultureIgnoreCase) == 0).ToList();
        }

        /// <summary>
        /// Finds the item by its server id within the named codelist and returns its Title, or an
        /// empty string when no item matches.
        /// </summary>
        public string GetCodelistItemNameById(string codelistId, long codelistItemId)
        {
            var codelists = GetCodelistByName(codelistId);
            if (codelists != null)
            {
                Codelist item = codelists.Where(cli => cli.ServerId == codelistItemId).FirstOrDefault();
                if (item != null)
                {
                    return item.Title;
                }
            }

            return "";
        }

        /// <summary>
        /// Lower-cases both titles before comparing and returns the first matching item's ServerId,
        /// or null when nothing matches.
        /// </summary>
        public long? GetCodelistItemIdByTitle(string codelistId, string codelistItemTitle)
        {
            var codelists = GetCodelistByName(codelistId);
            if (codelists != null)
            {
                Codelist item = codelists.Where(cli => cli.Title.ToLower() == codelistItemTitle.ToLower()).FirstOrDefault();
                if (item != null)
                {
                    return item.ServerId;
                }
            }

            return null;
        }
        public int SaveCodelist(Codelist codelist)
        {
            return SaveObject(codelist);
        }

        public int DeleteCodelists()
        {
            return DeleteObjects<Codelist>();
        }
        #endregion

        #region "Users"
        public int SaveUser(User user)
        {
            return SaveObject(user);
        }

        public int DeleteUsers()
        {
            return DeleteObjects<User>();
        }

        public List<User> GetUsers()
        {
            return GetObjects<User>();
        }

        public User GetUser(long id)
        {
            return GetObject<User>(id);
        }

        /// <summary>
        /// Returns the UserName of the first row with that ServerId, or an empty string when none
        /// exists.
        /// </summary>
        public string GetUserNameByServerId(long serverId)
        {
            lock (locker)
            {
                var tmpList = database.Query<User>("SELECT * FROM User WHERE ServerId = ?", serverId);
                var user = tmpList.FirstOrDefault();
                if (user != null)
                {
                    return user.UserName;
                }
                return "";
            }
        }

        /// <summary>
        /// Keeps only the comma-separated tokens that parse as int and joins them back with commas;
        /// for "4,abc,9" the query becomes ServerId IN (4,9). The result is an empty list when no
        /// row matches.
        /// </summary>
        public List<string> GetUserNamesByServerIds(string commaDelimitedServerIdList)
        {
            var numTester = 0;
            var cleanServerIdList = "";
            var serverIds = commaDelimitedServerIdList.Split(',');
            foreach (var serverId in serverIds)
            {
                if (int.TryParse(serverId, out numTester))
                {
                    if (cleanServerIdList != "")
                    {
                        cleanServerIdList = cleanServerIdList + ",";
                    }
                    cleanServerIdList = cleanServerIdList + serverId;
                }
            }
            lock (locker)
            {
                var tmpList = database.Query<User>(string.Format("SELECT * FROM User WHERE ServerId IN ({0})", cleanServerIdList));
                if (tmpList != null && tmpList.Count > 0)
                {
                    return tmpList.Select(u => u.UserName).ToList();
                }

                return new List<string>();
            }
        }
        #endregion
        #region "Settings"

        public int SaveSettings(Setting s)
        {
            return SaveObject(s);
        }

        public int DeleteSettings()
        {
            return DeleteObjects<Setting>();
        }

        public List<Setting> GetSettings()
        {
            return GetObjects<Setting>();
        }

        public Setting GetSetting(long id)
        {
            return GetObject<Setting>(id);
        }

        /// <summary>
        /// All settings share one table and are told apart by fixed LocalId constants; a missing
        /// row reads as an empty string, which each caller below turns into its own default.
        /// </summary>
        private string GetCommonSettingValue(long id)
        {
            Setting setting = GetSetting(id);
            if (setting != null)
            {
                return setting.Value;
            }
            return "";
        }

        /// <summary>
        /// An empty or missing value falls back to a built-in default address.
        /// </summary>
        public string GetServerUrl()
        {
            string result = GetCommonSettingValue(Constants.SETTINGS_URL_ID);
            if (string.IsNullOrEmpty(result))
            {
                result = "https://sales.crmvendor.example/live";
            }

            return result;
        }

        /// <summary>
        /// Same fallback rule as GetServerUrl, with a different built-in address.
        /// </summary>
        public string GetMaintenanceUrl()
        {
            string result = GetCommonSettingValue(Constants.SETTINGS_MAINTENANCE_URL_ID);
            if (string.IsNullOrEmpty(result))
            {
                result = "https://www.crmvendor.example/crm/maintenance.xml";
            }

            return result;
        }

        /// <summary>
        /// Defaults to true: an empty value or "true" in any case gives true, while any other text,
        /// such as "false" or "yes", gives false.
        /// </summary>
        public bool GetCheckConnection()
        {
            string b;
            b = GetCommonSettingValue(Constants.SETTINGS_CHECK_CONNECTION_ID);
            return (string.IsNullOrEmpty(b) || (string.Compare(b, "true", StringComparison.CurrentCultureIgnoreCase) == 0));
        }

        /// <summary>
        /// Same rule as GetCheckConnection, so auto sync is on unless the stored value is non-empty
        /// and not "true".
        /// </summary>
        public bool GetAutoSync()
        {
            string b;
            b = GetCommonSettingValue(Constants.SETTINGS_AUTOSYNC_ID);
            return (string.IsNullOrEmpty(b) || (string.Compare(b, "true", StringComparison.CurrentCultureIgnoreCase) == 0));
        }

        /// <summary>
        /// Parses the stored text with "." passed as the decimal separator to
        /// Utilities.StringToDouble; an empty value returns the constant default.
        /// </summary>
        public Double GetNearContactThreshold()
        {
            string s;
            s = GetCommonSettingValue(Constants.SETTINGS_NEARTHRESHOLD_ID);
            if (!string.IsNullOrEmpty(s))
            {
                return Utilities.StringToDouble(s, ".");
            }

            return Constants.NEAR_CONTACT_THRESHOLD_DEFAULT;
        }

        /// <summary>
        /// Same parse-or-default rule as GetNearContactThreshold, with its own default constant.
        /// </summary>
        public double GetContactSyncInterval()
        {
            string s;
            s = GetCommonSettingValue(Constants.SETTINGS_CONTACTSYNCINTERVAL);
            if (!string.IsNullOrEmpty(s))
            {
                return Utilities.StringToDouble(s, ".");
            }

            return Constants.CONTACT_SYNC_INTERVAL_DEFAULT;
        }

        public string GetUsername()
        {
            return GetCommonSettingValue(Constants.SETTINGS_USERNAME_ID);
        }

        public string GetPassword()
        {
            return GetCommonSettingValue(Constants.SETTINGS_PASSWORD_ID);
        }

        /// <summary>
        /// Stored as the enum's integer value in text form. Non-numeric or missing text reads as
        /// Information; a number is cast as is, so any integer comes back as a LogLevel even when
        /// no named member has that value.
        /// </summary>
        public LogLevel LoggingLevel
        {
            get
            {
                var tmp = GetCommonSettingValue(Constants.SETTINGS_LOGLEVEL_ID);
                var tmpNum = 0;
                if (int.TryParse(tmp, out tmpNum))
                {
                    return (LogLevel)tmpNum;
                }

                return LogLevel.Information;
            }
            set
            {
                // Writes through SaveObject, which updates the row with this LocalId or inserts it
                // when absent.
                var setting = new Setting() {LocalId = Constants.SETTINGS_LOGLEVEL_ID, Value = ((int)value).ToString()};
                App.GeneralDatabase.SaveSettings(setting);
            }
        }

        public bool DownloadPromptDisplayed
        {
            // The comparison is exact and case-sensitive; the setter lower-cases bool.ToString(),
            // so true is stored as "true" and reads back as true.
            get { return GetCommonSettingValue(Constants.SETTINGS_DOWNLOAD_PROMPT_DISPLAYED_ID) == "true"; }
            set
            {
                App.GeneralDatabase.SaveSettings(new Setting { LocalId = Constants.SETTINGS_DOWNLOAD_PROMPT_DISPLAYED_ID, Value = value.ToString().ToLower() });
            }
        }

        /// <summary>
        /// Stored as ISO text through the Utilities converters; null is written as an empty string
        /// and an empty string reads back as null, so clearing the date round-trips.
        /// </summary>
        public DateTime? LastContactSyncDate
        {
            get
            {
                string s = GetCommonSettingValue(Constants.SETTINGS_LASTCONTACTSYNC_ID);
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }

                return Utilities.ConvertIsoDateTimeToDateTime(s);
            }
            set
            {
                string sValue = "";
                if (value.HasValue)
                {
                    sValue = Utilities.ConvertDateTimeToIsoDateTime(Convert.ToDateTime(value));
                }
                var s = new Setting() { LocalId = Constants.SETTINGS_LASTCONTACTSYNC_ID, Value = sValue };
                App.GeneralDatabase.SaveSettings(s);
            }
        }
        #endregion

        /// <summary>
        /// Deletes sync log rows whose eventdate is earlier than one month before now, with that
        /// cutoff passed as its tick count in string form.
        /// </summary>
        public void PurgeSyncLogs()
        {
            lock (locker)
            {
                database.Execute("DELETE FROM SyncLog WHERE eventdate < ?", DateTime.Now.AddMonths(-1).Ticks.ToString());
            }
        }

        #region "SyncLog"
        public int SaveSyncLog(SyncLog SyncLog)
        {
            return SaveObject(SyncLog);
        }

        public int DeleteSyncLogs()
        {
            return DeleteObjects<SyncLog>();
        }

        public List<SyncLog> GetSyncLogs()
        {
            return GetObjects<SyncLog>();
        }

        public SyncLog GetSyncLog(long id)
        {
            return GetObject<SyncLog>(id);
        }
        #endregion

        /// <summary>
        /// Being async void, it returns to its caller at the first await and cannot be awaited, so
        /// failures surface only in the log.
        /// </summary>
        public async void RefreshStaticContent()
        {
            CrossSimpleLogger.Current.Debug(string.Format(Resources.Strings.MethodEntered, "RefreshStaticContent"));

            try
            {
                List<DTO.Codelist> tmpCodelists = await ApiConnector.Instance.GetCodelists();
                // A null download skips the codelist refresh and leaves the current rows
                // untouched.
                if (tmpCodelists != null)
                {
                    // The delete and the re-inserts share one transaction, so if any insert
                    // throws, the rollback restores the previous codelists instead of leaving a
                    // half-filled table.
                    BeginTransaction();
                    try
                    {
                        DeleteCodelists();
                        foreach (DTO.Codelist tmpCodelist in tmpCodelists)
                        {
                            // Each downloaded codelist's items are flattened into rows tagged with
                            // that codelist's Identifier; a codelist with 3 items adds 3 rows.
                            foreach (DTO.GenericCodelistItem item in tmpCodelist.Content)
                            {
                                Codelist cl = Codelist.LoadFromDTO(tmpCodelist.Identifier, item);
                                SaveCodelist(cl);
                            }
                        }
                        CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        CrossSimpleLogger.Current.Error("RefreshStaticContent.RefreshCodelists failed.", ex);
                        RollbackTransaction();
                    }
                }

                // Users are refreshed independently, so this step still runs after a codelist
                // refresh that was rolled back.
                List<DTO.User> tmpUsers = await ApiConnector.Instance.GetUsers();
                if ((tmpUsers != null))
                {
                    BeginTransaction();
                    try
                    {
                        DeleteUsers();
                        foreach (DTO.User user in tmpUsers)
                        {
                            ContactsPhone.DAL.Tables.User newUser = ContactsPhone.DAL.Tables.User.LoadFromDTO(user);
                            SaveUser(newUser);
                        }
                        CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        CrossSimpleLogger.Current.Error("RefreshStaticContent.RefreshUsers failed.", ex);
                        RollbackTransaction();
                    }
                }

                CrossSimpleLogger.Current.Debug(string.Format(Resources.Strings.MethodFinished, "RefreshStaticContent"));
            }
            catch (Exception e)
            {
                // Reached by failures outside the two transaction blocks, such as an exception
                // from either API download.
                CrossSimpleLogger.Current.Error(string.Format(Resources.Strings.MethodException, "RefreshStaticContent"), e);
            }
        }
    }
}
