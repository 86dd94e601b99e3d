/*
 * Keeps the local accounts and contacts database in step with the server through one shared
 * instance. DownloadContacts works on a background task: with no recorded sync date it fetches the
 * server database date into lastContactUpdate and has the web client download a full database
 * file, whose completion lands in WebClient_OnFinished, which then runs DownloadModifiedContacts
 * from that date; otherwise it runs DownloadModifiedContacts from the last sync date. That method
 * applies server changes to accounts, then to contacts with their phones, addresses and search
 * terms, raising progress, alert and finished events. isBusy is set on start and cleared by the
 * path that ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ContactsPhone.Abstractions;
using ContactsPhone.Classes;
using ContactsPhone.DAL;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using Plugin.SimpleLogger;
using Xamarin.Essentials;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace ContactsPhone.Connector
{
    public class SlowDataSynchronizer : GenericDataSynchronizer
    {
        /// <summary>
        /// Format string for debug log lines; the single placeholder takes the step being reported.
        /// </summary>
        private const string LOGITEMPREFIX = "SlowDataSynchronizer.DownloadContacts - {0}";

        /// <summary>
        /// Created on the first read of Instance and then kept in this static field.
        /// </summary>
        private static SlowDataSynchronizer instance;

        /// <summary>
        /// Server database date of the full download in progress; WebClient_OnFinished uses it as
        /// the change threshold once the file has arrived.
        /// </summary>
        private DateTime? lastContactUpdate;

        /// <summary>
        /// Resolved through the DependencyService in the constructor; its progress and finished
        /// events drive the full-download path.
        /// </summary>
        private IWebClient webClient;

        /// <summary>
        /// Lazily creates the instance on first access; the private constructor routes all use
        /// through here.
        /// </summary>
        public static SlowDataSynchronizer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SlowDataSynchronizer();
                }
                return instance;
            }
        }

        /// <summary>
        /// Checks if time for the next scheduled Contact sync has come and if so, tells the Synchronizer
        /// to perform it.
        /// </summary>
        public void CheckContactAutoSync()
        {
            if (App.ContactsDatabaseReady)
            {
                double syncInterval = App.GeneralDatabase.GetContactSyncInterval();

                // Without a stored date this check never starts a sync.
                if (App.GeneralDatabase.LastContactSyncDate != null)
                {
                    // Stored date plus the interval in hours: a last sync at 08:00 with a 12 hour
                    // interval gives 20:00, and any check after that starts a download.
                    DateTime nextSync = Convert.ToDateTime(App.GeneralDatabase.LastContactSyncDate)
                                          .AddHours(syncInterval);
                    if (nextSync < DateTime.Now)
                    {
                        DownloadContacts();
                    }
                }
            }
        }

        /// <summary>
        /// Signature for requests to show a message box with a title, text and one button label;
        /// raised on failures and at the end of a change sync.
        /// </summary>
        public delegate void AlertRequested(string title, string message, string buttonLabel);

        /// <summary>
        /// Raised on whichever thread is running the sync, which under DownloadContacts is a
        /// thread-pool task, so handlers that touch the UI have to switch to the main thread.
        /// </summary>
        public event AlertRequested OnAlertRequested;
        public event SynchronizationProgress OnSynchronizationProgress;
        public event SynchronizationFinished OnSynchronizationFinished;

        /// <summary>
        /// Subscribes to the web client's events so full downloads report back to this object.
        /// </summary>
        private SlowDataSynchronizer()
        {
            webClient = DependencyService.Get<IWebClient>();
            webClient.OnProgress += WebClient_OnProgress;
            webClient.OnFinished += WebClient_OnFinished;
        }
        /// <summary>
        /// Removes the subscriptions taken in the constructor.
        /// </summary>
        ~SlowDataSynchronizer()
        {
            webClient.OnProgress -= WebClient_OnProgress;
            webClient.OnFinished -= WebClient_OnFinished;
        }

        /// <summary>
        /// Set by DownloadContacts and cleared right before each OnSynchronizationFinished raise,
        /// so a listener reading IsBusy in its handler sees false.
        /// </summary>
        private bool isBusy;
        public bool IsBusy => isBusy;

/// <summary>
        /// Event triggered by WebClient when requested downoad has finished or failed.
        /// </summary>
        /// <param name="error"></param>
        private void WebClient_OnFinished(Exception error)
        {
            if (error != null)
            {
                // Download has failed, inform user, cleanup
                string msg = error.Message;
                LogSyncEvent(CONTACTD, Resources.Strings.FailedToDownloadContactsDatabase);
                CrossSimpleLogger.Current.Error(Resources.Strings.FailedToDownloadContactsDatabase, error);
                this.OnAlertRequested?.Invoke(Resources.Strings.Error,
                                             Resources.Strings.FailedToDownloadContactsDatabase,
                                             Resources.Strings.OK);
                // The change sync does not run on this path, so the busy flag and the finished
                // event are handled here.
                isBusy = false;
                this.OnSynchronizationFinished?.Invoke(false);
            }
            else
            {
                LogSyncEvent(CONTACTD, Resources.Strings.ContactsDatabaseDownloaded);

                // Download has finished, init Contacts DB
                CrmContactsDatabase contactsDatabase = App.ContactsDatabase;

                // Catches up on server changes made after the downloaded file's database date;
                // isBusy stays set until that method's finally clears it. Convert.ToDateTime turns
                // a null date into DateTime.MinValue.
                DownloadModifiedContacts(Convert.ToDateTime(lastContactUpdate));
            }
         }

        /// <summary>
        /// Prefers the client's own message; otherwise the percentage is formatted into the
        /// DownloadingFile text, and both go to OnSynchronizationProgress listeners.
        /// </summary>
        private void WebClient_OnProgress(double percentage, string message)
        {
            string strMessage = "";
            if (!String.IsNullOrEmpty(message))
            {
                strMessage = message;
            }
            else
            {
                strMessage = String.Format(Resources.Strings.DownloadingFile, percentage);
            }

            OnSynchronizationProgress?.Invoke(percentage, strMessage);
        }
        /// <summary>
        /// Applies server changes since lastUpdate in two passes, accounts first so contacts in the
        /// same run can be linked to accounts it created. The two passes succeed or fail
        /// independently, and their combination picks the alert text. As an async void method that
        /// its callers do not await, it reports its own result through its catch and finally, which
        /// keep exceptions from escaping.
        /// </summary>
        private async void DownloadModifiedContacts(DateTime lastUpdate)
        {
            // Taken before anything is fetched, so server changes made while this sync runs are
            // fetched by the next one.
            DateTime syncStarted = DateTime.Now;
            bool succeeded = true;
            try
            {
                bool accountsOk = false;
                // A null response or a false success flag counts as a failed account pass; the
                // contact pass still runs.
                GetAccountsFullResponse accountsResponse = await ApiConnector.Instance.GetAccountsFull(lastUpdate);
                if (accountsResponse != null && accountsResponse.success)
                {
                    CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, "accounts downloaded"));
                    LogSyncEvent(CONTACTD, String.Format(Resources.Strings.TotalAccountsDownloaded, accountsResponse.data.Count()));

                    int currentAccount = 0;
                    int totalAccount = accountsResponse.data.Count();
                    foreach (var serverOrganization in accountsResponse.data)
                    {
                        currentAccount++;
                        // Integer percentage: the 3rd of 8 accounts gives 300 / 8 = 37. An empty
                        // list skips the loop, so a total of zero is never divided by.
                        this.OnSynchronizationProgress?.Invoke(100 * currentAccount / totalAccount, String.Format(Resources.Strings.ProcessingAccount, currentAccount, totalAccount));

                        // Matched by server id: an active server account updates the local name or
                        // creates a row, an inactive one deletes the local row, and an inactive
                        // account unknown locally is ignored.
                        AccountFull localAccount = App.ContactsDatabase.GetAccountFullByServerId(Convert.ToInt64(serverOrganization.Id));
                        if (localAccount != null)
                        {
                            // exists
                            if (serverOrganization.IsActive)
                            {
                                // exists & still active => update
                                localAccount.Name = serverOrganization.Name;
                                App.ContactsDatabase.SaveAccountFull(localAccount);
                            }
                            else
                            {
                                // exists & not-active => delete local
                                App.ContactsDatabase.DeleteAccountFull(localAccount.LocalId);
                            }
                        }
                        else
                        {
                            // does not exist
                            if (serverOrganization.IsActive)
                            {
                                // does not exists & is active => create
                                App.ContactsDatabase.SaveAccountFull(new AccountFull()
                                {
                                    Name = serverOrganization.Name,
                                    ServerId = serverOrganization.Id,
                                    IsActive = 1
                                });
                            }
                        }

                        CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, currentAccount.ToString() + " accounts processed."));
                    }

                    CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, "accounts processing finished"));
                    LogSyncEvent(CONTACTD, Resources.Strings.AccountsDbSyncFinished);
                    accountsOk = true;
                }
                else
                {
                    // msg is read only when a response arrived; a null response logs an empty
                    // message.
                    string errorMsg = "";
                    if (accountsResponse != null) { errorMsg = accountsResponse.msg; }

                    LogSyncEvent(CONTACTD, Resources.Strings.FailedToDownloadAccounts);
                    CrossSimpleLogger.Current.Error(String.Format("DownloadAccounts - failed to download accounts: {0}", errorMsg));
                }

                bool contactsOk = false;
                // Fetched after the account pass so contact account lookups see the accounts saved
                // above.
                GetContactsFullResponse contactsResponse = await ApiConnector.Instance.GetContactsFull(lastUpdate);
                if (contactsResponse != null && contactsResponse.success)
                {
                    int totalContacts = contactsResponse.data.Count();
                    CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, "contacts downloaded"));
                    LogSyncEvent(CONTACTD, String.Format(Resources.Strings.TotalContactsDownloaded, totalContacts));

                    int currentContact = 0;
                    // Declared outside the try so the catch can name the contact that failed.
                    PersonWithPhonesAddressesMobile curContact = null;
                    foreach (var dtoContactFull in contactsResponse.data)
                    {
                        // Each contact and its child rows are written in one transaction, so a
                        // failure rolls back only that contact and the loop moves on to the next.
                        try
                        {
                            curContact = dtoContactFull;
                            currentContact++;
                            this.OnSynchronizationProgress?.Invoke(100 * currentContact / totalContacts, String.Format(Resources.Strings.ProcessingContact, currentContact, totalContacts));
                            CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, currentContact.ToString() + " contacts processed."));

                            // begin transaction
                            App.ContactsDatabase.BeginTransaction();

                            // find local account -------------------------------------------
                            long? curAccountLocalId = null;
                            // A missing or non-positive server account id, or an account not
                            // stored locally, leaves the contact without an account link.
                            if (dtoContactFull.Person.AccountId != null && dtoContactFull.Person.AccountId > 0)
                            {
                                AccountFull curAccount = App.ContactsDatabase.GetAccountFullByServerId(Convert.ToInt64(dtoContactFull.Person.AccountId));
                                if (curAccount != null)
                                {
                                    curAccountLocalId = curAccount.LocalId;
                                }
                            }

                            // find current contact in db ------------------------------------
                            ContactFull curLocalContact = App.ContactsDatabase.GetContactFullByServerId(Convert.ToInt64(dtoContactFull.Person.Id));

                            // save modified contact to db ------------------------------------
                            ContactFull upsertLocalContact = ContactFull.LoadFromDTO(dtoContactFull.Person);
                            // Set on every upsert, so a contact whose account is not found locally
                            // has any earlier link replaced with null.
                            upsertLocalContact.AccountLocalId = curAccountLocalId;
                            // Carrying the existing local id over ties the server copy to the
                            // stored row; for a contact new to this device LocalId stays as
                            // LoadFromDTO left it.
                            if (curLocalContact != null)
                            {
                                upsertLocalContact.LocalId = curLocalContact.LocalId;
                            }

                            // Child rows below are kept only for an active contact; those of an
                            // inactive one are removed and none are inserted.
                            if (upsertLocalContact.IsActive == 1)
                            {
                                App.ContactsDatabase.SaveContactFull(upsertLocalContact);
                            }
                            else
                            {
                                // not active => delete
                                if (upsertLocalContact.LocalId > 0)
                                {
                                    // Only a contact already stored locally has a positive id
                                    // here; an inactive contact new to this device is not stored
                                    // at all.
                                    App.ContactsDatabase.DeleteContactFull(Convert.ToInt32(upsertLocalContact.LocalId));
                                }
                            }

                            // save modified Phones to db -------------------------------------
                            // update existing phones
                            List<ContactFull_Phone> curLocalPhones = null;
                            // A contact new to this device has no stored phones, so the list stays
                            // null and every server phone goes to the insert loop below.
                            if (curLocalContact != null)
                            {
                                curLocalPhones = App.ContactsDatabase.GetContactFullPhonesByParent(curLocalContact.LocalId, true);
                            }

                            if (curLocalPhones != null)
                            {
                                foreach (ContactFull_Phone curLocalPhone in curLocalPhones)
                                {
                                    // find the updated phone on server data
                                    var newServerPhone = dtoContactFull.Phones.Where(np => np.Id == curLocalPhone.ServerId).FirstOrDefault();

                                    // Three-way rule per stored phone: update it when the server
                                    // still lists it as active under an active contact, otherwise
                                    // delete it. Stored server ids 10 and 11 against server phones
                                    // 11 and 12, both active, update 11, delete 10 and leave 12
                                    // for the insert loop.
                                    if (newServerPhone != null && newServerPhone.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_Phone updateLocalPhone = ContactFull_Phone.LoadFromDTO(newServerPhone);
                                        updateLocalPhone.LocalId = curLocalPhone.LocalId;
                                        updateLocalPhone.ParentId = upsertLocalContact.LocalId;

                                        App.ContactsDatabase.SaveContactFull_Phone(updateLocalPhone);
                                    }
                                    else
                                    {
                                        // not found => deactivated => delete
                                        App.ContactsDatabase.DeleteContactFull_Phone(Convert.ToInt32(curLocalPhone.LocalId));
                                    }
                                }
                            }

                            // insert new phones
                            foreach (PersonPhone newServerPhone in dtoContactFull.Phones)
                            {
                                // Server phones without a stored match are inserted only when both
                                // they and the contact are active; inactive ones are dropped.
                                if (curLocalPhones == null || !curLocalPhones.Where(olp => olp.ServerId == newServerPhone.Id).Any())
                                {
                                    // does not exist and is still active, insert
                                    if (newServerPhone.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_Phone insertLocalPhone = ContactFull_Phone.LoadFromDTO(newServerPhone);
                                        insertLocalPhone.ParentId = upsertLocalContact.LocalId;
                                        App.ContactsDatabase.SaveContactFull_Phone(insertLocalPhone);
                                    }
                                }
                            }

                            // save modified Addresses to db -------------------------------------
                            // update existing Addresses
                            List<ContactFull_Address> curLocalAddresses = null;
                            if (curLocalContact != null)
                            {
                                curLocalAddresses = App.ContactsDatabase.GetContactFullAddressesByParent(curLocalContact.LocalId, true);
                            }

                            if (curLocalAddresses != null)
                            {
                                foreach (ContactFull_Address curLocalAddress in curLocalAddresses)
                                {
                                    // find the updated Address on server data
                                    var newServerAddress = dtoContactFull.Addresses.Where(na => na.Id == curLocalAddress.ServerId).FirstOrDefault();

                                    // Addresses follow the same update, delete and insert rules as
                                    // phones, matched on ServerId.
                                    if (newServerAddress != null && newServerAddress.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_Address updateLocalAddress = ContactFull_Address.LoadFromDTO(newServerAddress);
                                        updateLocalAddress.LocalId = curLocalAddress.LocalId;
                                        updateLocalAddress.ParentId = upsertLocalContact.LocalId;

                                        App.ContactsDatabase.SaveContactFull_Address(updateLocalAddress);
                                    }
                                    else
                                    {
                                        // not found => deactivated => delete
                                        App.ContactsDatabase.DeleteContactFull_Address(Convert.ToInt32(curLocalAddress.LocalId));
                                    }
                                }
                            }

                            // insert new Addresses
                            foreach (PersonAddress newServerAddress in dtoContactFull.Addresses)
                            {
                                if (curLocalAddresses == null || !curLocalAddresses.Where(ola => ola.ServerId == newServerAddress.Id).Any())
                                {
                                    // does not exist and is still active, insert
                                    if (newServerAddress.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_Address insertLocalAddress = ContactFull_Address.LoadFromDTO(newServerAddress);
                                        insertLocalAddress.ParentId = upsertLocalContact.LocalId;
                                        App.ContactsDatabase.SaveContactFull_Address(insertLocalAddress);
                                    }
                                }
                            }

                            // save modified Terms to db -------------------------------------
                            // update existing Terms
                            List<ContactFull_SearchTerm> curLocalSearchTerms = null;
                            if (curLocalContact != null)
                            {
                                curLocalSearchTerms = App.ContactsDatabase.GetContactFullSearchTermsByParent(curLocalContact.LocalId, true);
                            }

                            if (curLocalSearchTerms != null)
                            {
                                foreach (ContactFull_SearchTerm curLocalSearchTerm in curLocalSearchTerms)
                                {
                                    // find the updated SearchTerm on server data
                                    var newServerTerm = dtoContactFull.SearchTerms.Where(nst => nst.Id == curLocalSearchTerm.ServerId).FirstOrDefault();

                                    // Search terms use the same match-on-ServerId rules as phones
                                    // and addresses.
                                    if (newServerTerm != null && newServerTerm.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_SearchTerm updateLocalSearchTerm = ContactFull_SearchTerm.LoadFromDTO(newServerTerm);
                                        updateLocalSearchTerm.ParentId = upsertLocalContact.LocalId;

                                        updateLocalSearchTerm.LocalId = curLocalSearchTerm.LocalId;
                                        App.ContactsDatabase.SaveContactFull_SearchTerm(updateLocalSearchTerm);
                                    }
                                    else
                                    {
                                        // not found => deactivated => delete
                                        App.ContactsDatabase.DeleteContactFull_SearchTerm(Convert.ToInt32(curLocalSearchTerm.LocalId));
                                    }
                                }
                            }

                            // insert new Terms
                            foreach (PersonSearchTermMobile newServerTerm in dtoContactFull.SearchTerms)
                            {
                                if (curLocalSearchTerms == null || !curLocalSearchTerms.Where(olst => olst.ServerId == newServerTerm.Id).Any())
                                {
                                    // does not exist and is still active, insert
                                    if (newServerTerm.IsActive && upsertLocalContact.IsActive == 1)
                                    {
                                        ContactFull_SearchTerm insertLocalSearchTerm = ContactFull_SearchTerm.LoadFromDTO(newServerTerm);
                                        insertLocalSearchTerm.ParentId = upsertLocalContact.LocalId;
                                        App.ContactsDatabase.SaveContactFull_SearchTerm(insertLocalSearchTerm);
                                    }
                                }
                            }

                            // Committed only after the contact row and all three child sets are
                            // written, so they land together.
                            App.ContactsDatabase.CommitTransaction();
                        }
                        catch (Exception error)
                        {
                            // curContact is null only when the payload item itself was null, and
                            // the id is then logged as empty.
                            string serverContactId = "";
                            if (curContact != null)
                            {
                                serverContactId = curContact.Person.Id.ToString();
                            }
                            LogSyncEvent(CONTACTD, String.Format(Resources.Strings.ContactSyncFailed, serverContactId, error.Message));

                            // Undoes this contact's writes since BeginTransaction, so no partial
                            // child rows remain.
                            App.ContactsDatabase.RollbackTransaction();
                            CrossSimpleLogger.Current.Error(string.Format("Processing of downloaded Contact '{0}' has failed.", serverContactId), error);
                        }
                    }

                    // Set once the response was received and looped over, even if single contacts
                    // failed; those failures show only in the sync log and the error log.
                    contactsOk = true;

                    CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, "contacts processing finished"));
                    LogSyncEvent(CONTACTD, Resources.Strings.ContactDbSyncFinished);
                }
                else
                {
                    string errorMsg = "";
                    if (contactsResponse != null) { errorMsg = contactsResponse.msg; }

                    LogSyncEvent(CONTACTD, Resources.Strings.FailedToDownloadContacts);
                    CrossSimpleLogger.Current.Error(String.Format("DownloadContacts - failed to download contacts: {0}", errorMsg));
                }

                string alertMsg = "";
                // Each of the four combinations of account and contact results has its own
                // message.
                if (contactsOk && accountsOk)
                {
                    alertMsg = Resources.Strings.AccountsAndContactsUpdated;
                    // The next change sync starts from when this one started, so a partial
                    // failure makes the next run fetch the same changes again.
                    App.GeneralDatabase.LastContactSyncDate = syncStarted;
                }
                else if (contactsOk)
                {
                    alertMsg = Resources.Strings.ContactsUpdatedAccountsFailed;
                }
                else if (accountsOk)
                {
                    alertMsg = Resources.Strings.ContactsFailedAccountsUpdated;
                }
                else
                {
                    alertMsg = Resources.Strings.AccountsAndContactsFailed;
                }
                // The Success title is used when at least one part succeeded; the message tells
                // the outcomes apart.
                this.OnAlertRequested?.Invoke(contactsOk || accountsOk ? Resources.Strings.Success : Resources.Strings.Error, alertMsg, Resources.Strings.OK);
            }
            catch (Exception error)
            {
                // Reached by exceptions outside the per-contact handler, such as a failing fetch;
                // no alert is raised on this path.
                succeeded = false;
                CrossSimpleLogger.Current.Error("Error occured while processing modified contacts.", error);
            }
            finally
            {
                // Runs on every exit, so the busy flag clears and listeners get a finished event.
                isBusy = false;
                // Reports false when an exception was caught above, as a failed full download
                // does.
                OnSynchronizationFinished?.Invoke(succeeded);
            }
        }

        /// <summary>
        /// Downloads Contact database if is is the first-ever sync, otherwise
        /// downloads added/updated/removed Contacts
        /// </summary>
        public void DownloadContacts()
        {
            // Set before the task is queued so IsBusy is already true when this returns.
            isBusy = true;
            // fire and forget
            Task.Run(async () =>
            {
                CrossSimpleLogger.Current.Debug(String.Format(LOGITEMPREFIX, "started"));
                // Stored as device time when a change sync started; converted here to UTC for the
                // server request, with an unspecified Kind read as local time.
                DateTime? lastContactSyncDate = App.GeneralDatabase.LastContactSyncDate;
                if (lastContactSyncDate != null)
                {
                    lastContactSyncDate = TimeZoneInfo.ConvertTime(Convert.ToDateTime(lastContactSyncDate), TimeZoneInfo.Utc);
                }

                DateTime? dbDate = null;
                // No stored date selects a full database download rather than a change sync.
                if (lastContactSyncDate == null)
                {
                    LogSyncEvent(CONTACTD, Resources.Strings.StartedDownloadOfContactsDatabase);

                    // Request server DB date/time and start downloading
                    GetDatabaseDateResponse dbDateResponse = await ApiConnector.Instance.GetDatabaseDate();
                    // Without a server date there is no threshold for the later change sync, so
                    // the run ends here as failed.
                    if (dbDateResponse == null || !dbDateResponse.success)
                    {
                        OnAlertRequested?.Invoke(Resources.Strings.Error,
                                                 Resources.Strings.FailedToGetDatabaseDate,
                                                 Resources.Strings.OK);
                        isBusy = false;
                        OnSynchronizationFinished?.Invoke(false);
                        return;
                    }
                    // ConvertIsoDateTimeToDateTime returns UTC time
                    dbDate = Utilities.ConvertIsoDateTimeToDateTime(dbDateResponse.data.DatabaseDate);
                    this.lastContactUpdate = dbDate;

                    string contactsDatabaseUrl = await ApiConnector.Instance.GetContactsDatabaseUrl();
                    // The run continues in WebClient_OnFinished once the web client reports this
                    // download finished or failed.
                    webClient.DownloadToFile(contactsDatabaseUrl, CrmContactsDatabase.GetFullDatabaseFileName());
                }
                else
                {
                    // Not awaited, so this task completes as soon as the change sync has started;
                    // that method's own handlers report its failures, not the continuation below.
                    DownloadModifiedContacts(Convert.ToDateTime(lastContactSyncDate));
                }
            }).ContinueWith(t =>
            {
                // A failure inside the task ends the sync as failed.
                CrossSimpleLogger.Current.Error(String.Format(LOGITEMPREFIX, "failed"), t.Exception);
                // Only faults thrown before a download or change sync is handed off reach here,
                // such as a failing URL request.
                isBusy = false;
                OnSynchronizationFinished?.Invoke(false);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
