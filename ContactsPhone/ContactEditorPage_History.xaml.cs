/*
 * Shows a contact's communication history in the contact editor. It merges events fetched from the
 * server with calendar events cached in the local database. LoadContactEvents stores the contact
 * and requests the server list, keeps a copy in serverRecords and hands the merged, sorted list to
 * the shared view model. Edit, remove and add actions open NewEventPage or change the local cache,
 * then call RefreshLocalEventsList, which re-merges the kept server copy at once and then fetches
 * again. LoadContactEvents must run first, because the other paths read theContact.
 */
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Plugin.SimpleLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;

namespace ContactsPhone
{
    public partial class ContactEditorPage_History : ContentPage
    {
        /// <summary>
        /// Unmerged server rows from the last successful fetch, kept so a refresh can redraw from
        /// the local cache without waiting for the network; merges work on copies, so only a fetch
        /// or a removal changes this list.
        /// </summary>
        List<ContactCommunicationHistoryDisplay> serverRecords;
        /// <summary>
        /// Set only by LoadContactEvents with a non-null contact; until then merging returns early.
        /// </summary>
        ContactFull theContact;

        private ContactEditorViewModel ViewModel => BindingContext as ContactEditorViewModel;

        public ContactEditorPage_History()
        {
            InitializeComponent();

            serverRecords = new List<ContactCommunicationHistoryDisplay>();
        }

        internal void LoadContactEvents(ContactFull theContact)
        {
            if (theContact != null)
            {
                this.theContact = theContact;

                // Cleared again inside the continuation whether or not the request succeeded; the
                // catch below sets only the error message.
                ViewModel.LoadingHistoryEvents = true;

                try
                {
                    // ServerId may be null or 0 for a contact not yet on the server;
                    // Convert.ToInt32 turns null into 0, so the request still goes out. The
                    // result is handled on the UI thread, as the removal and edit handlers are.
                    ApiConnector.Instance.GetHistoryEvents(Convert.ToInt32(theContact.ServerId)).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                        {
                            ViewModel.LoadingHistoryEvents = false;

                            // A faulted or cancelled request counts as no response, so the error
                            // message is shown.
                            GetHistoryEventsResponse response = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                            if (response != null && response.success)
                            {
                                List<ContactCommunicationHistoryDisplay> finalResultList = new List<ContactCommunicationHistoryDisplay>();

                                foreach (ContactCommunicationHistory historyEvent in response.data)
                                {
                                    finalResultList.Add(ContactCommunicationHistoryDisplay.LoadFromDTO(historyEvent));
                                }
                                // The copy is taken before merging because the merge removes rows
                                // from finalResultList itself.
                                serverRecords.Clear();
                                serverRecords.AddRange(finalResultList);

                                // The merge may replace the list with a new sorted one, hence ref:
                                // afterwards finalResultList holds the merged result.
                                MergeServerAndLocalEvents(ref finalResultList);

                                ViewModel.HistoryEvents = finalResultList;
                            }
                            else
                            {
                                string displayMessage = Strings.FailedToLoadHistoryEvents;
                                if (response != null)
                                {
                                    displayMessage += " - " + response.msg;
                                }

                                ViewModel.HistoryErrorMessage = displayMessage;
                            }
                        }));
                }
                catch (System.Exception ex)
                {
                    // Only failures raised while starting the request land here; anything thrown
                    // later inside the continuation is outside this try.
                    CrossSimpleLogger.Current.Error(string.Format("Failed to load history events for contact {0}", theContact.LocalId), ex);

                    ViewModel.HistoryErrorMessage = Strings.FailedToLoadHistoryEvents;
                }
            }
        }

        /// <summary>
        /// A cached event belongs to the contact when its OwnerId equals LocalId with
        /// IsOwnerIdServerId 0, or equals ServerId with IsOwnerIdServerId 1; schedule entries are
        /// skipped. Each such event removes the first server row whose SyncedEvent.Id equals its
        /// ServerId, then is added itself only when IsActive is 1. Example: server rows 10, 11 and
        /// 12, an active cached copy of 11 and an inactive cached copy of 12 leave two rows, server
        /// 10 and cached 11.
        /// </summary>
        private void MergeServerAndLocalEvents(ref List<ContactCommunicationHistoryDisplay> resultList)
        {
            if (theContact == null)
                return;

            // Every cached calendar event is read and filtered in memory on each merge.
            var cachedEvents = App.GeneralDatabase.GetCalendarEvents();
            foreach (CalendarEvent cachedEvent in cachedEvents.Where(evt => ((evt.OwnerId == theContact.LocalId && evt.IsOwnerIdServerId == 0) ||
                                                                            (evt.OwnerId == theContact.ServerId && evt.IsOwnerIdServerId == 1))
                                                                            && !evt.IsSchedule))
            {
                ContactCommunicationHistoryDisplay correspondingServerEvent = resultList.Where(se => se.SyncedEvent != null &&
                                                                                             se.SyncedEvent.Id == cachedEvent.ServerId).FirstOrDefault();
                if (correspondingServerEvent != null)
                {
                    resultList.Remove(correspondingServerEvent);
                }

                if (cachedEvent.IsActive == 1)
                {
                    // Cached rows carry CachedEvent, which the edit and remove handlers check
                    // before SyncedEvent; the image name is the lower-cased medium name plus .png.
                    resultList.Add(new ContactCommunicationHistoryDisplay()
                    {
                        SyncedEvent = null,
                        CachedEvent = cachedEvent,
                        MediumImage = string.Format("{0}.png", cachedEvent.MediumName.ToLower()),
                        EventDateTime = Classes.Utilities.DateTimeToSlashed_YYYYMMDDHHMM(cachedEvent.StartDate),
                        UserName = App.GeneralDatabase.GetUserNameByServerId(cachedEvent.UserId),
                        Note = cachedEvent.Remarks,
                    });
                }
            }

            // Newest first by EventDateTime; cached rows get that value from the year-first
            // formatter.
            resultList = resultList.OrderByDescending(x => x.EventDateTime).ToList();
        }

        /// <summary>
        /// Redraws at once from serverRecords plus the cache, then starts a fetch whose result
        /// replaces the list again. With no contact loaded, the merge returns early and no fetch is
        /// sent, so the server copy is shown as stored.
        /// </summary>
        public void RefreshLocalEventsList()
        {
            List<ContactCommunicationHistoryDisplay> finalResultList = new List<ContactCommunicationHistoryDisplay>();
            finalResultList.AddRange(serverRecords);

            MergeServerAndLocalEvents(ref finalResultList);

            ViewModel.HistoryEvents = finalResultList;

            LoadContactEvents(theContact);
        }

        void OnEventEdit(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnEventEdit"));

            try
            {
                // The tapped context MenuItem carries the bound row; a failed cast is caught and
                // logged below.
                var itemAction = (ContactCommunicationHistoryDisplay)((MenuItem)sender).CommandParameter;
                if (itemAction != null)
                {
                    CalendarEvent eventToEdit = null;

                    // A cached copy is preferred over the server record; a server record is first
                    // turned into a CalendarEvent.
                    if (itemAction.CachedEvent != null)
                    {
                        eventToEdit = itemAction.CachedEvent;
                    }
                    else if (itemAction.SyncedEvent != null)
                    {
                        eventToEdit = itemAction.SyncedEvent.SaveToCalendarEvent();
                    }

                    NewEventPage np = new NewEventPage(eventToEdit);
                    np.OnEventModificationFinished += new EventModified((CalendarEvent theEvent) =>
                    {
                        RefreshLocalEventsList();
                    });
                    // Not awaited; the handler returns while the page is being pushed.
                    Navigation.PushAsync(np);
                }

                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnEventEdit"));
            }
            catch (System.Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnEventEdit"), ex);
            }
        }

        void OnEventRemove(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnEventRemove"));

            try
            {
                var itemAction = (ContactCommunicationHistoryDisplay)((MenuItem)sender).CommandParameter;
                if (itemAction != null)
                {
                    CalendarEvent evtToDelete = null;

                    if (itemAction.CachedEvent != null)
                    {
                        evtToDelete = itemAction.CachedEvent;
                    }
                    else if (itemAction.SyncedEvent != null)
                    {
                        evtToDelete = itemAction.SyncedEvent.SaveToCalendarEvent();
                    }
                    
                    if (evtToDelete != null)
                    {
                        App.GeneralDatabase.RequestCalendarEventRemoval(evtToDelete);

                        // A record with a server id is also dropped from serverRecords, or the
                        // refresh below could show it again from the kept server copy.
                        if (evtToDelete.ServerId != null && evtToDelete.ServerId != 0)
                        {
                            ContactCommunicationHistoryDisplay serverRecord = serverRecords.Where(record => record.SyncedEvent.Id == evtToDelete.ServerId)
                                                                                                .FirstOrDefault();
                            if (serverRecord != null)
                                serverRecords.Remove(serverRecord);
                        }
                        RefreshLocalEventsList();
                        QuickDataSynchronizer.Instance.Synchronize(false);
                    }
                }

                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "OnEventRemove"));
            }
            catch (System.Exception ex)
            {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "OnEventRemove"), ex);
            }
        }

        private void AddNewEvent_Clicked(object sender, EventArgs ea)
        {
            // A contact whose ServerId is null or 0 exists only locally; the user is warned and no
            // page opens.
            if (theContact.ServerId == null || theContact.ServerId == 0)
            {
                DisplayAlert(Strings.Warning, Strings.CanCreateEventForLocalContact, Strings.OK);
                return;
            }

            // The history page passes false here; the schedule page passes true.
            NewEventPage np = new NewEventPage(theContact, false);
            np.OnEventModificationFinished += new EventModified((CalendarEvent theEvent) =>
            {
                RefreshLocalEventsList();
            });
            Navigation.PushAsync(np);
        }
    }
}
