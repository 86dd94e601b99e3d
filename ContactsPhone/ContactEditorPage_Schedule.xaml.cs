/*
 * Shows a contact's scheduled events in the contact editor, merging the server list with calendar
 * events cached in the local database. LoadContactEvents stores the contact and fetches from the
 * server, keeps the raw result in serverRecords, and hands the merged, sorted list to
 * ContactEditorViewModel.ScheduledEvents. Editing, removing or adding an event ends in
 * RefreshEventsList, which redraws from serverRecords and the cache, then fetches again. Only
 * top-level schedule entries are merged, and LoadContactEvents must have run before the other
 * methods use theContact.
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
    public partial class ContactEditorPage_Schedule : ContentPage
    {
        /// <summary>
        /// Raw server rows from the last successful fetch; RefreshEventsList merges a copy of them,
        /// so they stay unmerged until the next fetch or a removal.
        /// </summary>
        List<ContactCommunicationScheduleDisplay> serverRecords;
        /// <summary>
        /// Filled only when LoadContactEvents gets a non-null contact.
        /// </summary>
        ContactFull theContact;

        private ContactEditorViewModel ViewModel => BindingContext as ContactEditorViewModel;

        public ContactEditorPage_Schedule()
        {
            InitializeComponent();

            serverRecords = new List<ContactCommunicationScheduleDisplay>();
        }

        /// <summary>
        /// Keeps cached schedule events owned by the contact: OwnerId matches LocalId when
        /// IsOwnerIdServerId is 0, or ServerId when it is 1, and ParentId is 0 or null. Each one
        /// takes out the first server row with the same id and is added back only if IsActive is 1.
        /// Example: server rows 20 and 21 with cached events for 21 (active, ParentId null) and 22
        /// (active, ParentId 20) give server 20 and cached 21; 22 is filtered out as a child.
        /// </summary>
        private void MergeServerAndLocalEvents(ref List<ContactCommunicationScheduleDisplay> resultList)
        {
            if (theContact == null)
                return;

            // The whole cached table is read on every merge, including each refresh.
            var cachedEvents = App.GeneralDatabase.GetCalendarEvents();
            foreach (CalendarEvent cachedEvent in cachedEvents.Where(evt => ((evt.OwnerId == theContact.LocalId && evt.IsOwnerIdServerId == 0) ||
                                                                            (evt.OwnerId == theContact.ServerId && evt.IsOwnerIdServerId == 1))
                                                                            && evt.IsSchedule && (evt.ParentId == 0 || evt.ParentId == null))) //Only main items of schedule are displayed
            {
                ContactCommunicationScheduleDisplay correspondingServerEvent = resultList.Where(se => se.SyncedEvent != null &&
                                                                                            se.SyncedEvent.Id == cachedEvent.ServerId).FirstOrDefault();
                if (correspondingServerEvent != null)
                {
                    resultList.Remove(correspondingServerEvent);
                }

                if (cachedEvent.IsActive == 1)
                {
                    // Unlike history rows, schedule rows carry the recurrence name and no note;
                    // SyncedEvent stays null so the handlers use CachedEvent.
                    resultList.Add(new ContactCommunicationScheduleDisplay()
                    {
                        SyncedEvent = null,
                        CachedEvent = cachedEvent,
                        MediumImage = string.Format("{0}.png", cachedEvent.MediumName.ToLower()),
                        ReocurrenceName = cachedEvent.ScheduleReoccurrenceName,
                        ScheduleDateTime = Classes.Utilities.DateTimeToSlashed_YYYYMMDDHHMM(cachedEvent.StartDate),
                        UserName = App.GeneralDatabase.GetUserNameByServerId(cachedEvent.UserId),
                    });
                }
            }

            // Sorted by ScheduleDateTime, newest first; the ref parameter hands the new list back.
            resultList = resultList.OrderByDescending(x => x.ScheduleDateTime).ToList();
        }

        public void LoadContactEvents(ContactFull theContact)
        {
            if (theContact != null)
            {
                this.theContact = theContact;

                // Reset inside the continuation on success and failure alike.
                ViewModel.LoadingScheduledEvents = true;

                try
                {
                    // Convert.ToInt32 turns a null ServerId into 0, so the request is still sent.
                    // The result is handled on the UI thread, as edits and removals are.
                    ApiConnector.Instance.GetScheduledEvents(Convert.ToInt32(theContact.ServerId)).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                        {
                            ViewModel.LoadingScheduledEvents = false;

                            // A faulted or cancelled request counts as no response, so the error
                            // message is shown.
                            GetScheduledEventsResponse response = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                            if (response != null && response.success)
                            {
                                List<ContactCommunicationScheduleDisplay> finalResultList = new List<ContactCommunicationScheduleDisplay>();

                                foreach (ContactCommunicationSchedule scheduledEvent in response.data)
                                {
                                    finalResultList.Add(ContactCommunicationScheduleDisplay.LoadFromDTO(scheduledEvent));
                                }
                                
                                // Copied before the merge, which removes matched rows from
                                // finalResultList.
                                serverRecords.Clear();
                                serverRecords.AddRange(finalResultList);

                                MergeServerAndLocalEvents(ref finalResultList);

                                ViewModel.ScheduledEvents = finalResultList;
                            }
                            else
                            {
                                string displayMessage = Strings.FailedToLoadScheduledEvents;
                                if (response != null)
                                {
                                    displayMessage += " - " + response.msg;
                                }

                                ViewModel.ScheduledErrorMessage = displayMessage;
                            }
                        }));
                }
                catch (System.Exception ex)
                {
                    // Catches only errors thrown while starting the request, not those inside the
                    // continuation.
                    CrossSimpleLogger.Current.Error(string.Format("Failed to load scheduled events for contact {0}", theContact.LocalId), ex);

                    ViewModel.ScheduledErrorMessage = Strings.FailedToLoadScheduledEvents;
                }
            }
        }

        /// <summary>
        /// The immediate redraw shows local changes before the fresh fetch started below replaces
        /// the list.
        /// </summary>
        public void RefreshEventsList()
        {
            List<ContactCommunicationScheduleDisplay> finalResultList = new List<ContactCommunicationScheduleDisplay>();
            finalResultList.AddRange(serverRecords);

            MergeServerAndLocalEvents(ref finalResultList);

            ViewModel.ScheduledEvents = finalResultList;

            LoadContactEvents(theContact);
        }

        void OnEventEdit(object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "OnEventEdit"));

            try
            {
                // A failed cast of the menu item or its parameter is caught and logged below.
                var itemAction = (ContactCommunicationScheduleDisplay)((MenuItem)sender).CommandParameter;
                if (itemAction != null)
                {
                    CalendarEvent eventToEdit = null;

                    // The cached copy takes precedence; otherwise the server record is converted
                    // to a CalendarEvent.
                    if (itemAction.CachedEvent != null)
                    {
                        eventToEdit = itemAction.CachedEvent;
                    }
                    else if (itemAction.SyncedEvent != null)
                    {
                        eventToEdit = itemAction.SyncedEvent.SaveToCalendarEvent();
                    }

                    NewEventPage np = new NewEventPage(eventToEdit);
                    // When the editor finishes, the list is redrawn and fetched again.
                    np.OnEventModificationFinished += new EventModified((CalendarEvent theEvent) =>
                    {
                        RefreshEventsList();
                    });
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
                var itemAction = (ContactCommunicationScheduleDisplay)((MenuItem)sender).CommandParameter;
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

                        // Removing the server row here stops the following RefreshEventsList from
                        // putting it back from serverRecords.
                        if (evtToDelete.ServerId != null && evtToDelete.ServerId != 0)
                        {
                            ContactCommunicationScheduleDisplay serverRecord = serverRecords.Where(record => record.SyncedEvent.Id == evtToDelete.ServerId)
                                                                                            .FirstOrDefault();
                            if (serverRecord != null)
                                serverRecords.Remove(serverRecord);
                        }
                        RefreshEventsList();
                        // Started after the local removal and the redraw.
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
            // Local-only contacts, with ServerId null or 0, cannot get new scheduled events.
            if (theContact.ServerId == null || theContact.ServerId == 0)
            {
                DisplayAlert(Strings.Warning, Strings.CanCreateEventForLocalContact, Strings.OK);
                return;
            }

            // True here marks the new event for this schedule page; the history page passes false.
            NewEventPage np = new NewEventPage(theContact, true);
            np.OnEventModificationFinished += new EventModified((CalendarEvent theEvent) =>
            {
                RefreshEventsList();
            });
            Navigation.PushAsync(np);
        }
    }
}
