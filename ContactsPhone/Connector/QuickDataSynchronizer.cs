/*
 * Pushes locally changed contacts and calendar events to the server through ApiConnector one item
 * at a time, and uploads device contacts into the local store. Synchronize runs the contact pass
 * first. Each SyncContact call starts the next index only from its request's continuation, and the
 * last call hands over to FinishContactsSync, which rewrites event owner ids and starts the
 * calendar pass, chained the same way. Whichever pass ends the chain calls
 * SynchronizationCompleted, which purges the sync logs and raises the finished event. Items the
 * server rejects are logged through LogSyncEvent and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using Plugin.Connectivity;
using Plugin.JmContacts.DTOs;
using Plugin.SimpleLogger;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;

namespace ContactsPhone.Connector
{
    public class QuickDataSynchronizer : GenericDataSynchronizer
    {
        /// <summary>
        /// Raised only from SynchronizationCompleted, and always with true, so subscribers learn
        /// that a run ended, not whether every item succeeded.
        /// </summary>
        public event SynchronizationFinished OnSynchronizationFinished;
        public event SynchronizationProgress OnSynchronizationProgress;
        /// <summary>
        /// Raised only after a calendar pass that actually ran, and always just before
        /// OnSynchronizationFinished.
        /// </summary>
        public event SynchronizationFinished OnCalendarEventsSyncFinished;
        /// <summary>
        /// Created lazily by Instance on first access. The constructor is private, so Instance is
        /// the only way to get an object.
        /// </summary>
        private static QuickDataSynchronizer instance;
        private object lockobject = new object();

        public static QuickDataSynchronizer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new QuickDataSynchronizer();
                }

                return instance;
            }
        }

        private QuickDataSynchronizer()
        {
        }

        /// <summary>
        /// Every path through Synchronize ends here exactly once: directly when nothing needs
        /// syncing, or from the end of the contact or calendar chain.
        /// </summary>
        private void SynchronizationCompleted()
        {
            App.GeneralDatabase.PurgeSyncLogs();
            OnSynchronizationFinished?.Invoke(true);
        }

        /// <summary>
        /// Receives the running count from the last SyncCalendarEvent step. Successful events have
        /// already been deleted locally by then, which is why the message reports them as synced
        /// and removed.
        /// </summary>
        private void FinishCalendarEventsSync(int cnt)
        {
            LogSyncEvent(CALENDAR_EVENT, string.Format(Resources.Strings.CalEventsSyncedAndRemoved, cnt));
            OnCalendarEventsSyncFinished?.Invoke(true);
            SynchronizationCompleted();
        }

        /// <summary>
        /// Must run before StartCalendarEventsSync, which drops every event still flagged as owned
        /// by a local id. Contacts that received a server id in the pass just finished are picked
        /// up here, so their events can go out in the same run.
        /// </summary>
        private void UpdateLocalEventsWithServerContactIds()
        {
            foreach (var calendarEvent in App.GeneralDatabase
                .GetCalendarEvents().Where(x => x.IsOwnerIdServerId == 0).ToList())
            {
                var localContactId = calendarEvent.OwnerId;
                var contact = App.ContactsDatabase
                    .GetContactFull(Convert.ToInt32(localContactId));
                // A contact that is missing or not yet on the server leaves the event unchanged;
                // it is retried on a later run once the contact syncs.
                if (contact != null && contact.ServerId != null &&
                    contact.ServerId > 0)
                {
                    //The local event still has the local temp id of the contact, switch it to server id
                    calendarEvent.OwnerId = Convert.ToInt32(contact.ServerId);
                    calendarEvent.IsOwnerIdServerId = 1;
                    App.GeneralDatabase.SaveCalendarEvent(calendarEvent);
                }
            }
        }

        /// <summary>
        /// The calendar pass starts only after every dirty contact has been tried. If
        /// StartCalendarEventsSync returns false, no chain was started, so completion has to be
        /// signalled here.
        /// </summary>
        private void FinishContactsSync(int totalSynced)
        {
            LogSyncEvent(CONTACT, string.Format(Resources.Strings.ContactSyncFinished, totalSynced));
            UpdateLocalEventsWithServerContactIds();
            if (!StartCalendarEventsSync())
            {
                SynchronizationCompleted();
            }
        }

        /// <summary>
        /// Sends calendarEvents[index] and recurses from the continuation, so requests go out
        /// strictly one after another. totalSynced is passed by value and carried forward: with
        /// three events where only the second succeeds, the calls see 0, 0 and 1, and the finish
        /// receives 1.
        /// </summary>
        private void SyncCalendarEvent(List<CalendarEvent> calendarEvents, int index, int totalSynced)
        {
            var ce = calendarEvents[index];
            try
            {
                ApiConnector.Instance.SetCalendarEvent(ce.SaveToGenericEvent(), true).ContinueWith(t =>
                {
                    // A null result or success false counts as a failure; the event stays in the
                    // local database and is sent again on the next run.
                    if (t.Result != null && t.Result.success) //Success
                    {
                        totalSynced++;
                        LogSyncEvent(CALENDAR_EVENT, string.Format(Resources.Strings.CalEventSynced, ce.LocalId));
                        // Child events go first, then the parent; StartCalendarEventsSync only
                        // sends top-level events, so children exist locally only alongside their
                        // parent.
                        App.GeneralDatabase.DeleteChildrenCalendarEvents(Convert.ToInt32(ce.LocalId));
                        App.GeneralDatabase.DeleteCalendarEvent(Convert.ToInt32(ce.LocalId));
                    }
                    else
                    {
                        var msg = "";
                        if (t.Result != null)
                        {
                            msg = t.Result.msg;
                        }
                        LogSyncEvent(CALENDAR_EVENT, string.Format(Resources.Strings.CalEventNotSynced, ce.LocalId, msg));
                    }

                    if (index < calendarEvents.Count - 1)
                        SyncCalendarEvent(calendarEvents, index + 1, totalSynced);
                    else
                        FinishCalendarEventsSync(totalSynced);
                });
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error("SyncCalendarEvent failed.", ex);
                if (index < calendarEvents.Count - 1)
                    SyncCalendarEvent(calendarEvents, index + 1, totalSynced);
                else
                    FinishCalendarEventsSync(totalSynced);
            }
        }

        /// <summary>
        /// Matches by the device-local id the server echoes back. Returns 0 when the response has
        /// no matching phone.
        /// </summary>
        private long GetPhoneServerId(ContactFull_Phone localPhone, List<PersonPhone> serverPhones)
        {
            return serverPhones.FirstOrDefault(x =>
                    x.DeviceLocalId == localPhone.LocalId)?.Id ?? 0;
        }

        /// <summary>
        /// Returns the whole server address rather than just its id, so the caller can also copy
        /// the coordinates. Returns null when nothing matches.
        /// </summary>
        private PersonAddress GetAddressServerId(ContactFull_Address localAddress,
            List<PersonAddress> serverAddresses)
        {
            foreach (var serverAddress in serverAddresses)
            {
                if (serverAddress.DeviceLocalId == localAddress.LocalId)
                {
                    return serverAddress;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends one dirty contact with its phones, addresses and search terms, then recurses to
        /// the next index from the continuation. totalContactsSynced counts only contacts whose
        /// local update committed.
        /// </summary>
        private void SyncContact(List<ContactFull> dirtyContacts, int index, int totalContactsSynced)
        {
            var cf = dirtyContacts[index];
            try
            {
                var phones = App.ContactsDatabase.GetContactFullPhonesByParent(cf.LocalId, false);
                var addresses = App.ContactsDatabase.GetContactFullAddressesByParent(cf.LocalId, false);
                var searchTerms = App.ContactsDatabase.GetContactFullSearchTermsByParent(cf.LocalId, false);
                var phonesDto = new List<PersonPhone>();
                var addressesDto = new List<PersonAddress>();
                foreach (var contactFullPhone in phones)
                {
                    // Children are tagged with the contact's current ServerId. For a contact never
                    // uploaded, this may not yet be a server id; the response supplies it at the
                    // save below.
                    phonesDto.Add(contactFullPhone.SaveToDTO(cf.ServerId));
                }

                foreach (var contactFullAddress in addresses)
                {
                    addressesDto.Add(contactFullAddress.SaveToDTO(cf.ServerId));
                }

                var searchTermsDto = new PersonSearchTermsServer();
                searchTermsDto.LoadFromContactFull(cf, searchTerms);
                ApiConnector.Instance
                    .SetContactFull(cf.SaveToDTO(), addressesDto, phonesDto, searchTermsDto).ContinueWith(t =>
                    {
                        // All local writes for one contact share a transaction, so a failure
                        // part-way leaves the contact and its children as they were, still dirty
                        // for the next run.
                        if (t.Result != null && t.Result.success)
                        {
                            App.ContactsDatabase.BeginTransaction();
                            try
                            {
                                // An inactive contact is a pending deletion. Once the server
                                // accepts it, the local row and its addresses and phones are
                                // removed instead of updated.
                                if (cf.IsActive == 0)
                                {
                                    var localid = Convert.ToInt32(cf.LocalId);
                                    App.ContactsDatabase.DeleteContactFull(localid);
                                    App.ContactsDatabase.DeleteContactFull_Addresses_ByParent(localid);
                                    App.ContactsDatabase.DeleteContactFull_Phones_ByParent(localid);
                                }
                                else
                                {
                                    // The id assigned by the server is stored locally.
                                    // UpdateLocalEventsWithServerContactIds later uses it to
                                    // re-point events that still reference the local id.
                                    cf.ServerId = t.Result.data.Person.Id;
                                    cf.IsDirty = 0;
                                    App.ContactsDatabase.SaveContactFull(cf);
                                    foreach (var phone in phones)
                                    {
                                        // Inactive phones are deletions the server has now
                                        // received, so they are removed locally. Active ones are
                                        // cleared of the dirty flag and take the server id, which
                                        // stays 0 when no match is found.
                                        if (phone.IsActive == 0)
                                        {
                                            App.ContactsDatabase.DeleteContactFull_Phone(Convert.ToInt32(phone.LocalId));
                                        }
                                        else
                                        {
                                            
                                            phone.IsDirty = 0;
                                            phone.ServerId = GetPhoneServerId(phone, t.Result.data.Phones);
                                            App.ContactsDatabase.SaveContactFull_Phone(phone);
                                        }
                                    }

                                    foreach (var address in addresses)
                                    {
                                        if (address.IsActive == 0)
                                        {
                                            App.ContactsDatabase.DeleteContactFull_Address(
                                                Convert.ToInt32(address.LocalId));
                                        }
                                        else
                                        {
                                            address.IsDirty = 0;
                                            var tempAdr = GetAddressServerId(address, t.Result.data.Addresses);
                                            // When the response has no matching address, the row
                                            // keeps its old ServerId and coordinates but is still
                                            // saved as not dirty.
                                            if (tempAdr != null)
                                            {
                                                address.ServerId = tempAdr.Id;
                                                address.Latitude = tempAdr.Latitude;
                                                address.Longitude = tempAdr.Longitude;
                                            }
                                            App.ContactsDatabase.SaveContactFull_Address(address);
                                        }
                                    }
                                }

                                App.ContactsDatabase.CommitTransaction();
                                LogSyncEvent(CONTACT, string.Format(Resources.Strings.ContactSynced, cf.LocalId));
                                // Incremented only after a successful commit, so a rolled-back
                                // contact is not counted.
                                totalContactsSynced++;
                            }
                            catch (Exception ex)
                            {
                                App.ContactsDatabase.RollbackTransaction();
                                // Logged as not synced; the chain still moves on to the next
                                // contact below.
                                CrossSimpleLogger.Current.Error(string.Format(Resources.Strings.MethodException, "SyncContact."), ex);
                                LogSyncEvent(CONTACT, string.Format(Resources.Strings.ContactNotSynced, cf.LocalId, ex.Message));
                            }
                        }
                        else
                        {
                            var msg = "";
                            if (t.Result != null)
                            {
                                msg = t.Result.msg;
                            }

                            LogSyncEvent(CONTACT, string.Format(Resources.Strings.ContactNotSynced, cf.LocalId, msg));
                        }

                        // The chain moves on after success, a rejected request or a rolled-back
                        // save, because only the last index calls FinishContactsSync.
                        if (index < dirtyContacts.Count - 1)
                        {
                            SyncContact(dirtyContacts, index + 1, totalContactsSynced);
                        }
                        else
                        {
                            FinishContactsSync(totalContactsSynced);
                        }
                    });
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Resources.Strings.MethodException, "SyncContact."),ex);
                if (index < dirtyContacts.Count - 1)
                {
                    SyncContact(dirtyContacts, index + 1, totalContactsSynced);
                }
                else
                {
                    FinishContactsSync(totalContactsSynced);
                }
            }
        }


        /// <summary>
        /// True means a contact chain was started and will itself lead to completion. False,
        /// including when the contacts database is not ready, tells the caller to carry on with the
        /// calendar pass.
        /// </summary>
        private bool StartContactSync()
        {
            if (!App.ContactsDatabaseReady)
                return false;

            var dirtyContacts = App.ContactsDatabase
                .GetDirtyContacts();

            LogSyncEvent(CONTACT, string.Format(Resources.Strings.NumberOfContactsToSync, dirtyContacts.Count()));
            if (dirtyContacts.Count() > 0)
            {
                SyncContact(dirtyContacts, 0, 0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same contract as StartContactSync: true means a chain was started and will signal
        /// completion, false means nothing was sent.
        /// </summary>
        private bool StartCalendarEventsSync()
        {
            var calendarEvents = App.GeneralDatabase
                .GetCalendarEvents().Where(ce => ce.ParentId == null || ce.ParentId == 0).ToList();

            //Drop calendar events that can't be synced due to unsynced contacts
            var i = 0;
            // The index is not advanced after RemoveAt, because the next element moves into the
            // same slot. For example, with [A unsynced owner, B synced owner], i stays 0 while A
            // is removed, then B is kept and i becomes 1, ending the loop.
            while (i <= calendarEvents.Count - 1)
            {
                if (calendarEvents[i].IsOwnerIdServerId == 0)
                {
                    LogSyncEvent(CALENDAR_EVENT, string.Format(Resources.Strings.EventCantBeSyncedBecauseContactNotSynced, calendarEvents[i].LocalId));
                    calendarEvents.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            if (calendarEvents.Count == 0)
                return false;

            LogSyncEvent(CALENDAR_EVENT, string.Format(Resources.Strings.CalEventsToSync, calendarEvents.Count));
            if (calendarEvents.Count > 0)
            {
                SyncCalendarEvent(calendarEvents, 0, 0);
            }
            return true;
        }

        /// <summary>
        /// forceSync skips only the auto-sync setting; the connectivity check still applies. With
        /// no connection, the method returns without raising any finished event.
        /// </summary>
        public void Synchronize(bool forceSync = false)
        { 
            if (!forceSync)
            {
                if (!App.GeneralDatabase.GetAutoSync())
                    return;
            }

            if (!CrossConnectivity.Current.IsConnected)
            {
                LogSyncEvent("", Resources.Strings.SyncTriggerdButNoConnection);
                return;
            }

            // The calendar pass is started here only when no contact chain was started; otherwise
            // FinishContactsSync starts it after the last contact.
            if (!StartContactSync())
            {
                if (!StartCalendarEventsSync())
                {
                    SynchronizationCompleted();
                }
            }
        }

        /// <summary>
        /// Uploads each device contact in turn, awaiting each request before building the next. A
        /// contact the server accepts is stored locally, in one transaction, from the server's
        /// copy, so the local rows carry server ids from the start.
        /// </summary>
        public async void UploadContacts(List<Contact> contactsToUpload)
        {
            try
            {
                CrossSimpleLogger.Current.Debug(string.Format("SlowDataSynchronizer.UploadContacts - ", "started"));
                LogSyncEvent(CONTACT,
                    string.Format(Resources.Strings.SelectDeviceContactsToUpload, contactsToUpload.Count));
                var i = 1;
                // With an empty list, the loop body never runs, so the progress division by total
                // is never reached.
                var total = contactsToUpload.Count();
                var totalSynced = 0;
                foreach (var contact in contactsToUpload)
                {
                    // A percentage, as the contact download reports it: with total 4 it gives 25,
                    // 50, 75 and 100.
                    OnSynchronizationProgress?.Invoke(100 * i / total,
                        string.Format("Uploading contact {0} of {1}", i, total));
                    i++;
                    var fullContact = new PersonWithPhonesAddressesMobile();
                    fullContact.Person = Person.LoadFromDeviceContact(contact);
                    var addresses = new List<PersonAddress>();
                    foreach (var contactAddress in contact.Addresses)
                    {
                        // Addresses with no city are not uploaded.
                        if(string.IsNullOrEmpty(contactAddress.City.Value)) continue;
                        addresses.Add(PersonAddress.LoadFromDeviceContact(contactAddress));
                    }

                    fullContact.Addresses = addresses;

                    var phones = new List<PersonPhone>();
                    var phoneIndex = 1;
                    foreach (var contactPhone in contact.Phones)
                    {
                        // The flag is true only for the first phone in the device contact's list.
                        phones.Add(PersonPhone.LoadFromDeviceContact(contactPhone, phoneIndex == 1));
                        phoneIndex++;
                    }

                    fullContact.Phones = phones;


                    var result = await ApiConnector.Instance
                        .SetContactFull(fullContact.Person, fullContact.Addresses,
                            fullContact.Phones, null);
                    if (result != null && result.success)
                    {
                        // The server's copy carries the new ids of the person, its phones and its addresses.
                        fullContact.Person = result.data.Person;
                        fullContact.Phones = result.data.Phones;
                        fullContact.Addresses = result.data.Addresses;
                        App.ContactsDatabase.BeginTransaction();
                        try
                        {
                            var contactFull = ContactFull.LoadFromDTO(fullContact.Person);
                            // Links the stored contact back to the device contact it came from.
                            contactFull.NativeDeviceId = contact.RawContactId;
                            App.ContactsDatabase.SaveContactFull(contactFull);
                            if (fullContact.Addresses != null)
                            {
                                foreach (var address in fullContact.Addresses)
                                {
                                    var adr = ContactFull_Address.LoadFromDTO(address);
                                    // LocalId is read after SaveContactFull, so the addresses and
                                    // phones point to the row just saved.
                                    adr.ParentId = contactFull.LocalId;
                                    App.ContactsDatabase.SaveContactFull_Address(adr);
                                }
                            }

                            if (fullContact.Phones != null)
                            {
                                foreach (var phone in fullContact.Phones)
                                {
                                    var p = ContactFull_Phone.LoadFromDTO(phone);
                                    p.ParentId = contactFull.LocalId;
                                    App.ContactsDatabase.SaveContactFull_Phone(p);
                                }
                            }

                            LogSyncEvent(CONTACT,
                                string.Format(Resources.Strings.DeviceContactUploaded,
                                    contact.Surname + " " + contact.FirstName));
                            App.ContactsDatabase.CommitTransaction();
                            totalSynced++;
                        }
                        catch (Exception ex)
                        {
                            var msg = string.Format(Resources.Strings.ProcessingUploadedDeviceContactFailed,
                                contact.Surname + " " + contact.FirstName, ex.Message + " " + ex.StackTrace);
                            CrossSimpleLogger.Current.Error(msg, ex);
                            LogSyncEvent(CONTACT, msg);
                            App.ContactsDatabase.RollbackTransaction();
                            // The rethrow reaches the outer catch, which logs it and returns. A
                            // failure while saving one contact therefore ends the whole upload,
                            // and the remaining contacts are not sent.
                            throw;
                        }
                    }
                    else
                    {
                        // A rejected upload is only logged. The loop continues with the next
                        // contact, and nothing is written locally for this one.
                        LogSyncEvent(CONTACT,
                            string.Format(Resources.Strings.DeviceContactUploadFailed,
                                contact.Surname + " " + contact.FirstName));
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // Because the method is async void, callers cannot await it or see its errors.
                // This catch is where any failure that leaves the loop ends up.
                CrossSimpleLogger.Current.Error(string.Format(Resources.Strings.MethodException,"UploadContacts"), ex);
                return;
            }
        }
    }
}
