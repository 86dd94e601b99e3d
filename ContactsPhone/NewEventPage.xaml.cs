/*
 * Creates or edits a calendar event for a contact: either a scheduled event with a recurrence
 * type, or a history event that can link to one of the contact's scheduled events. Every
 * constructor calls NewEventPage_Internal, which builds the view, sets a NewEventPageViewModel as
 * binding context and fills the pickers from local codelists and users. The editing constructors
 * then call PrefillControls, which selects picker entries by their display title. While code fills
 * or sets pickers it raises pickersBusy, so the refresh and manual-assignment handlers ignore
 * those changes. Saving turns picker titles back into server ids, writes the event and its
 * generated recurrence copies locally, raises OnEventModificationFinished, pops the page and
 * starts a sync, while linkable schedules arrive asynchronously from the server into
 * scheduledEvents.
 */
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.SimpleLogger;
using Newtonsoft.Json;
using Syncfusion.SfAutoComplete.XForms;
using ContactsPhone.Resources;
using System.Diagnostics;

namespace ContactsPhone
{

    public partial class NewEventPage : ContentPage
    {
        /// <summary>
        /// Codelist rows behind pckScheduleType. Picker item i+1 shows row i's Title because item 0
        /// is the prompt, and titles are the only link between picker entries and ids in both
        /// directions; the same holds for commTypeList.
        /// </summary>
        private List<DAL.Tables.Codelist> scheduleReoccurrenceList;
        private List<DAL.Tables.Codelist> commTypeList;
        /// <summary>
        /// Users in the order pckUser shows them. That picker has no prompt item, so picker index
        /// equals list index, which OnSaveBtnClick relies on when it indexes this list directly.
        /// </summary>
        private List<DAL.Tables.User> userList;
        /// <summary>
        /// Maps each scheduled-event picker text to the event's server id. It is rebuilt by every
        /// successful LoadScheduledEventsList and stays null until the first one finishes.
        /// </summary>
        private Dictionary<string, long> scheduledEvents;
        /// <summary>
        /// Set by a user choice in the scheduled-event picker, or by a forced preselection that was
        /// found. When it is set, a later reload restores the previous selection by its text
        /// instead of choosing again.
        /// </summary>
        bool scheduledEventManuallyAssigned = false;
        /// <summary>
        /// The event being edited. It is null for a plain new event and for the
        /// history-from-schedule constructor, so saving in those cases creates a record instead of
        /// copying ids from it.
        /// </summary>
        CalendarEvent theEvent = null;
        /// <summary>
        /// While true, OnScheduledEventAssigned does not count picker changes as manual, and
        /// RefreshScheduledEventList returns without loading.
        /// </summary>
        bool pickersBusy = false;

        /// <summary>
        /// Raised with the saved event after a successful save, before the page is popped.
        /// </summary>
        public event EventModified OnEventModificationFinished;

        private NewEventPageViewModel ViewModel
        {
            get
            {
                return (BindingContext as NewEventPageViewModel);
            }
        }

        /// <summary>
        /// InitializeComponent must run first because the named controls exist only after it.
        /// PopulatePickers receives the event so it can start loading the schedules that the
        /// event's owner can link to.
        /// </summary>
        private void NewEventPage_Internal(CalendarEvent scheduledEvent = null)
        {
            InitializeComponent();
            BindingContext = new NewEventPageViewModel();
            PopulatePickers(scheduledEvent);
        }

        //Create new event
        public NewEventPage()
        {
            NewEventPage_Internal();

            // A new blank event starts as a schedule. Validating the date straight away shows the
            // validator's state before any input.
            this.ViewModel.ScheduleToggled = true;

            eventDateValidator.Validate(dtpEventDate);
        }

        //Edit an existing event
        public NewEventPage(CalendarEvent _theEvent)
        {
            // Kept so that saving updates this event's ids instead of creating a new record.
            theEvent = _theEvent;

            NewEventPage_Internal(_theEvent);

            // PrefillControls runs after PopulatePickers because it selects picker items by their
            // text, which must already be present.
            this.ViewModel.InCreateMode = false;
            PrefillControls(_theEvent);

            eventDateValidator.Validate(dtpEventDate);
        }

        //Create a history event linked to a scheduled event
        public NewEventPage(bool createHistoryEvent, CalendarEvent scheduledEvent)
        {
            // The passed object is changed in place into a history event: it stops being a
            // schedule, its ScheduledEventId becomes its own server id, and it starts now.
            // PopulatePickers then sees that positive ScheduledEventId and force-selects that
            // schedule in the linked picker once the server list arrives. theEvent stays null, so
            // saving creates a new record.
            if (createHistoryEvent)
            {
                scheduledEvent.IsSchedule = false;
                scheduledEvent.ScheduledEventId = scheduledEvent.ServerId;
                scheduledEvent.StartDate = DateTime.Now;
                NewEventPage_Internal(scheduledEvent);

                this.ViewModel.InCreateMode = true;
                PrefillControls(scheduledEvent);

                eventDateValidator.Validate(dtpEventDate);
            }
        }

        //Create a new event and prefill the controls with the given contact data
        public NewEventPage(ContactFull contact, bool scheduledEventByDefault = true)
        {
            // The contact is set before the toggles so the view model already holds it when the
            // toggle state changes.
            NewEventPage_Internal();

            PopulateContact(contact);

            if (scheduledEventByDefault)
            {
                ViewModel.ScheduleToggled = true;
            }
            else
            {
                ViewModel.HistoryToggled = true;
            }

            eventDateValidator.Validate(dtpEventDate);
        }

        /// <summary>
        /// Returns "LastName, FirstName" for a contact found by server id or by local id, and an
        /// empty string when no contact is found. Convert.ToInt64 turns a null id into 0.
        /// </summary>
        private string LookupContactTitle(long? objectId, bool isTheIdServerId)
        {
            ContactFull theContact = null;
            
            Convert.ToInt64(objectId);
            if (isTheIdServerId)
            {
                theContact = App.ContactsDatabase.GetContactFullByServerId(Convert.ToInt64(objectId));
            }
            else
            {
                theContact = App.ContactsDatabase.GetContactFull(Convert.ToInt64(objectId));
            }
            if (theContact != null)
            {
                return $"{theContact.LastName}, {theContact.FirstName}";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Turns a stored codelist server id back into the title shown in the picker. A null id
        /// becomes 0, and an id with no matching row yields null, which SetPickerSelectionByName
        /// turns into index 0.
        /// </summary>
        private string LookupScheduleReoccurrenceName(long? objectId)
        {
            long theId = Convert.ToInt64(objectId);
            return scheduleReoccurrenceList.Where(obj => obj.ServerId == theId).Select(obj => obj.Title).FirstOrDefault();
        }

        private string LookupCommunicationType(long? objectId)
        {
            long theId = Convert.ToInt64(objectId);
            return commTypeList.Where(obj => obj.ServerId == theId).Select(obj => obj.Title).FirstOrDefault();
        }

        /// <summary>
        /// Looks users up by Title, while pckUser lists UserName. A title that is not in the picker
        /// falls back to index 0 in SetPickerSelectionByName.
        /// </summary>
        private string LookupUser(long? objectId)
        {
            long theId = Convert.ToInt64(objectId);
            return userList.Where(obj => obj.ServerId == theId).Select(obj => obj.Title).FirstOrDefault();
        }

        /// <summary>
        /// Matches the exact item text. Text that is missing, including null, selects index 0. That
        /// is the prompt for the schedule and communication pickers, but the first real user for
        /// pckUser, which has no prompt.
        /// </summary>
        private void SetPickerSelectionByName(Picker picker, string displayName)
        {
            int i = picker.Items.IndexOf(displayName);
            picker.SelectedIndex = i == -1 ? 0 : i;
        }

        private void PopulateContact(ContactFull contact)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "PopulateContact"));
            try
            {
                if (contact != null)
                {
                    // Title is taken from contact.Title here, while the typeahead builds
                    // "LastName, FirstName" itself.
                    this.ViewModel.SelectedContact = new ContactAccountSelection() { LocalId = contact.LocalId, ServerId = contact.ServerId, Title = contact.Title };
                }
                else
                {
                    this.ViewModel.SelectedContact = null;
                }
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "PopulateContact"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "PopulateContact"), ex);
            }
        }

        private void PrefillControls(CalendarEvent evt)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "PrefillControls"));
            try
            {
                if (evt != null)
                {
                    // Changing chkHistory below raises OnHistoryToggled. With pickersBusy set, the
                    // server refresh that handler starts returns at once.
                    pickersBusy = true;

                    chkHistory.IsToggled = !evt.IsSchedule;
                    chkSchedule.IsToggled = evt.IsSchedule;
                    // The handlers are called directly so the view model's toggle flags match even
                    // when IsToggled already had the target value and no Toggled event fires.
                    OnScheduleToggled(null, null);
                    OnHistoryToggled(null, null);

                    // Once prefilled, an event can no longer switch between schedule and history.
                    chkHistory.IsEnabled = false;
                    chkSchedule.IsEnabled = false;

                    long theOwnerId = evt.OwnerId;
                    long? theOwnerServerId = null;

                    // OwnerId holds either a local id or a server id, depending on
                    // IsOwnerIdServerId. A server id is turned into the local id before the
                    // contact is loaded; a contact not stored locally leaves no contact selected.
                    if (evt.IsOwnerIdServerId == 1)
                    {
                        theOwnerServerId = evt.OwnerId;
                        theOwnerId = App.ContactsDatabase.GetContactFullByServerId(Convert.ToInt64(theOwnerServerId))?.LocalId ?? 0;
                    }
                    ContactFull contact = App.ContactsDatabase.GetContactFull(theOwnerId);
                    string title = contact != null ? contact.Title : "";
                    this.ViewModel.SelectedContact = contact != null ? new ContactAccountSelection() { LocalId = contact.LocalId, ServerId = contact.ServerId, Title = title } : null;

                    // A history event has no recurrence, so the schedule-type picker stays on its
                    // prompt.
                    if (evt.IsSchedule)
                    {
                        this.SetPickerSelectionByName(pckScheduleType, LookupScheduleReoccurrenceName(evt.ScheduleReoccurrenceTypeId));
                    }
                    this.SetPickerSelectionByName(pckCommunicationType, LookupCommunicationType(evt.MediumId));
                    this.SetPickerSelectionByName(pckUser, LookupUser(evt.UserId));

                    // Date and time live in two pickers. Saving adds them back together.
                    dtpEventDate.Date = evt.StartDate.Date;
                    dtpEventTime.Time = evt.StartDate.TimeOfDay;

                    txtRemarks.Text = evt.Remarks;

                    pickersBusy = false;
                }
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "PrefillControls"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "PrefillControls"), ex);
            }
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits: once one check fails, the later validators do not
        /// run on this call. The schedule type is required only for schedules. An exception counts
        /// as invalid, so saving stops.
        /// </summary>
        private bool Validate()
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "Validate"));
            try
            {
                bool isValid = ViewModel.IsContactValid && eventDateValidator.Validate(dtpEventDate) && commTypeValidator.Validate(pckCommunicationType) && userValidator.Validate(pckUser);
                if (chkSchedule.IsToggled)
                {
                    isValid &= scheduleTypeValidator.Validate(pckScheduleType);
                }
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "Validate"));
                return isValid;
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "Validate"), ex);
                return false;
            }
        }

        private void PopulatePickers(CalendarEvent evt)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "PopulatePickers"));
            try
            {
                pickersBusy = true;

                if (evt != null)
                {
                    // Starts an async load of the schedules this event can link to. It pre-selects
                    // evt.ScheduledEventId when that id is positive. The picker is filled later on
                    // the main thread. The server query takes the contact's server id, so an owner
                    // known only locally is skipped.
                    long? ownerServerId = evt.IsOwnerIdServerId == 1 ? evt.OwnerId : App.ContactsDatabase.GetContactFull(evt.OwnerId)?.ServerId;
                    // A null ownerServerId compares as false here, so no load starts. The async
                    // result is posted to the main thread and so is applied only after this
                    // constructor's synchronous work, including PrefillControls, has finished.
                    if (ownerServerId > 0)
                    {
                        LoadScheduledEventsList(ownerServerId.Value, evt.UserId, evt.StartDate, evt.MediumId, Convert.ToInt64(evt.ScheduledEventId));
                    }
                }

                //Schedule frequency picker
                pckScheduleType.Items.Add(Strings.SelectScheduleType);
                scheduleReoccurrenceList = App.GeneralDatabase.GetCodelistByName("ScheduleReoccurrence");
                foreach (var rec in scheduleReoccurrenceList)
                {
                    pckScheduleType.Items.Add(rec.Title);
                }
                // Index 0 is the prompt. Codelist rows start at index 1.
                pckScheduleType.SelectedIndex = 0;

                //Communication type picker
                pckCommunicationType.Items.Add(Strings.SelectCommunicationType);
                commTypeList = App.GeneralDatabase.GetCodelistByName("CommunicationMedium");
                foreach (var rec in commTypeList)
                {
                    pckCommunicationType.Items.Add(rec.Title);
                }
                pckCommunicationType.SelectedIndex = 0;

                //Users picker
                userList = App.GeneralDatabase.GetUsers();
                long currentlyLoggedinUserServerId = ApiConnector.Instance.LoggedinUserId;
                int userIndex = 0;
                // Stays -1 when the logged-in user is not in the local list, which leaves pckUser
                // unselected. The validator call below then flags it.
                int selectedIndex = -1;
                foreach (var rec in userList)
                {
                    if (rec.ServerId == currentlyLoggedinUserServerId)
                    {
                        selectedIndex = userIndex;
                    }
                    pckUser.Items.Add(rec.UserName);
                    userIndex++;
                }
                pckUser.SelectedIndex = selectedIndex;
                userValidator.Validate(pckUser);

                //Scheduled event picker
                pckScheduledEventId.Items.Add(Strings.SelectScheduledEvent);
                pckScheduledEventId.SelectedIndex = 0;

                pickersBusy = false;

                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "PopulatePickers"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "PopulatePickers"), ex);
            }
        }

        /// <summary>
        /// Shows the typeahead list only while there is text to match.
        /// </summary>
        private void txtContactShowHideTypeAhead(string txt)
        {
            //If the txt is empty, hide typeahead.
            if (string.IsNullOrEmpty(txt))
            {
                this.ViewModel.ExpandContact = false;
            }
            else
            {
                this.ViewModel.ExpandContact = true;
            }
        }


        private void txtContact_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            //Find out how many chars was deleted/added from the text data. 
            var oldLen = String.IsNullOrEmpty(e.OldTextValue) ? 0 : e.OldTextValue.Length;
            var newLen = String.IsNullOrEmpty(e.NewTextValue) ? 0 : e.NewTextValue.Length;
            // A one-character edit, or clearing the field, invalidates the chosen contact. For
            // example, "Smi" to "Smit" differs by 1 and invalidates it. A larger change at once,
            // such as replacing the text entirely, keeps the current validity.
            bool charsModifiedOnlyByOne = Math.Abs(oldLen - newLen) == 1 || String.IsNullOrEmpty(e.NewTextValue);
            //if text is still not empty

            string currentText = txtContact.Text;
            // When the text is empty the previous match list is kept and only hidden.
            if (!string.IsNullOrEmpty(currentText))
            {
                List<ContactAccountSelection> contactList = new List<ContactAccountSelection>();

                // Each match's Title is rebuilt as "LastName, FirstName" for the list.
                foreach (ContactFull c in App.ContactsDatabase.GetContactsStartingWith(currentText))
                {
                    contactList.Add(new ContactAccountSelection() { LocalId = c.LocalId, ServerId = c.ServerId, Title = $"{c.LastName}, {c.FirstName}" });
                }
                this.ViewModel.SelectedContacts = contactList;
            }

            //Control the typeahead show-hide from here so there is no 'flash' effect. 
            txtContactShowHideTypeAhead(currentText);

            //if a char has been added or deleted
            if (charsModifiedOnlyByOne)
            {
                this.ViewModel.IsContactValid = false;
            }
        }

        private void txtContact_Focused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            // Refocusing the field shows the list again if text is already present.
            txtContactShowHideTypeAhead(txtContact.Text);
        }

        private void lvContacts_ItemSelected(System.Object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            //Display the relevant accounts for the selected contact
            if (e.SelectedItem != null)
            {
                // A selected item that is not a ContactAccountSelection becomes null through the
                // as-cast.
                this.ViewModel.SelectedContact = e.SelectedItem as ContactAccountSelection;
            }
            else
            {
                this.ViewModel.SelectedContact = null;
            }
            this.ViewModel.ExpandContact = false;

            // The schedules a history event can link to depend on the contact, so the list is
            // reloaded for the new selection.
            RefreshScheduledEventList(sender, null);
        }

        /// <summary>
        /// Saves future copies of a scheduled event by reusing baseEvent itself. ParentId is
        /// pointed at the saved event's LocalId, and LocalId is zeroed before each save so every
        /// copy carries no existing local id. Each date is computed from the original start, not
        /// the previous copy. For example, a monthly start on the 31st gives the 28th or 29th for
        /// the next month but the 31st again two months on.
        /// </summary>
        private void GenerateDummyCalendarEvents(CalendarEvent baseEvent)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "GenerateDummyCalendarEvents"));
            try
            {
                // The comparison is against lowercased codelist titles. Any other name, including
                // the empty name history events carry, saves no copies.
                string reoccurrenceName = baseEvent.ScheduleReoccurrenceName.ToLower();
                DateTime startDate = baseEvent.StartDate;
                long? parentId = baseEvent.ParentId;
                baseEvent.ParentId = baseEvent.LocalId;

                if (reoccurrenceName == "daily")
                {
                    //Generate events for the next quarter year or three months
                    for (int i = 1; i <= (30 * 3) + 3; i++)
                    {
                        baseEvent.LocalId = 0;
                        baseEvent.StartDate = startDate.AddDays(i);
                        App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                    }
                }
                else if (reoccurrenceName == "weekly")
                {
                    //Generate events for the next one year
                    for (int i = 1; i <= 52; i++)
                    {
                        baseEvent.LocalId = 0;
                        baseEvent.StartDate = startDate.AddDays(7 * i);
                        App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                    }
                }
                else if (reoccurrenceName == "monthly")
                {
                    //Generate events for the next eleven months
                    for (int i = 1; i <= 11; i++)
                    {
                        baseEvent.LocalId = 0;
                        baseEvent.StartDate = startDate.AddMonths(i);
                        App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                    }
                }
                else if (reoccurrenceName == "quarterly")
                {
                    //Generate events for the next 3 x quarter years or nine months
                    for (int i = 1; i <= 3; i++)
                    {
                        baseEvent.LocalId = 0;
                        // Gives copies 3, 6 and 9 months after the start.
                        baseEvent.StartDate = startDate.AddMonths(i * 3);
                        App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                    }
                }
                else if (reoccurrenceName == "every 6 months")
                {
                    //Generate events for the next semi-annual or six months 
                    baseEvent.LocalId = 0;
                    baseEvent.StartDate = startDate.AddMonths(6);
                    App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                }
                else if (reoccurrenceName == "yearly")
                {
                    //Generate events for the next 1 x one year
                    baseEvent.LocalId = 0;
                    baseEvent.StartDate = startDate.AddYears(1);
                    App.GeneralDatabase.SaveCalendarEvent(baseEvent);
                }
                // The copies are saved from baseEvent, which is then the saved event again.
                baseEvent.LocalId = Convert.ToInt64(baseEvent.ParentId);
                baseEvent.ParentId = parentId;
                baseEvent.StartDate = startDate;
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "GenerateDummyCalendarEvents"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "GenerateDummyCalendarEvents"), ex);
            }
        }

        private void RemoveDummyCalendarEvents(CalendarEvent parentEvent)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "RemoveDummyCalendarEvents"));
            try
            {
                // Deletes every stored event whose parent is this local id, which covers the
                // copies GenerateDummyCalendarEvents made.
                App.GeneralDatabase.DeleteChildrenCalendarEvents(parentEvent.LocalId);
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "RemoveDummyCalendarEvents"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "RemoveDummyCalendarEvents"), ex);
            }
        }

        private void OnSaveBtnClick(Object sender, EventArgs ea)
        {
            // The check runs before the busy state is set, so an invalid form changes nothing.
            if (!Validate())
            {
                return;
            }
            
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "OnSaveBtnClick"));

            try
            {
                ViewModel.IsBusy = true;

                try
                {
                    string mediumName = pckCommunicationType.Items[pckCommunicationType.SelectedIndex];
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - mediumName: {mediumName}");

                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - commTypeList: {JsonConvert.SerializeObject(commTypeList)}");
                    // Turns the chosen title back into its server id. If no codelist title
                    // matches, as with the prompt, First throws. The outer catch logs the error
                    // and the page stays open.
                    long mediumId = commTypeList.Where(rec => rec.Title == mediumName).Select(rec => rec.ServerId).First();
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - mediumId: {mediumId}");

                    long scheduleReoccurrenceTypeId = 0;
                    // Read for both kinds of event, but resolved to an id only for schedules.
                    string scheduleTypeName = pckScheduleType.Items[pckScheduleType.SelectedIndex];
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - scheduleTypeName: {scheduleTypeName}");

                    if (chkSchedule.IsToggled)
                    {
                        CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - scheduleReoccurrenceList: {JsonConvert.SerializeObject(scheduleReoccurrenceList)}");
                        scheduleReoccurrenceTypeId = scheduleReoccurrenceList.Where(rec => rec.Title == scheduleTypeName).Select(rec => rec.ServerId).First();
                    }

                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - userList: {JsonConvert.SerializeObject(userList)}");
                    int selUserIndex = pckUser.SelectedIndex;
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - selUserIndex: {selUserIndex}");
                    // Direct indexing works because pckUser and userList share the same order with
                    // no prompt item.
                    long userId = userList[selUserIndex].ServerId;
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - userId: {userId}");

                    long? scheduledEventId = null;
                    long theScheduledEventId = 0;
                    // Only history events link to a schedule, and only when a real entry (index
                    // above 0) is chosen. The id comes from the picker text through
                    // scheduledEvents.
                    if (chkHistory.IsToggled && pckScheduledEventId.SelectedIndex > 0 && scheduledEvents.TryGetValue(pckScheduledEventId.Items[pckScheduledEventId.SelectedIndex], out theScheduledEventId))
                    {
                        scheduledEventId = theScheduledEventId;
                    }

                    var selContact = this.ViewModel.SelectedContact;
                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - selectedContact: {JsonConvert.SerializeObject(selContact)}");

                    // The date part is at 00:00. Adding a time of 14:30 gives that day at 14:30.
                    DateTime startDate = dtpEventDate.Date + dtpEventTime.Time;

                    CalendarEvent calendarEvt = new CalendarEvent()
                    {
                        IsSchedule = chkSchedule.IsToggled,
                        MediumId = mediumId,
                        MediumName = mediumName,
                        OwnerId = selContact.IdIsServerId ? Convert.ToInt64(selContact.ServerId) : selContact.LocalId,
                        IsOwnerIdServerId = selContact.IdIsServerId ? 1 : 0,
                        Remarks = txtRemarks.Text,
                        ScheduleReoccurrenceTypeId = chkSchedule.IsToggled ? scheduleReoccurrenceTypeId : 0,
                        ScheduleReoccurrenceName = chkSchedule.IsToggled ? pckScheduleType.Items[pckScheduleType.SelectedIndex] : "",
                        StartDate = startDate,
                        Title = selContact.Title,
                        UserId = userId,
                        ScheduledEventId = scheduledEventId,
                        HistoryEventId = null
                    };

                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - obj (CalendarEvent to be saved): {JsonConvert.SerializeObject(calendarEvt)}");

                    // When a generated copy is being edited (ParentId > 0), the edit is redirected
                    // to its parent schedule, replacing theEvent. Single throws if no event with
                    // that local id is stored.
                    if (theEvent != null && theEvent.LocalId > 0)
                    {
                        if (theEvent.ParentId > 0)
                        {
                            theEvent = App.GeneralDatabase.GetCalendarEvents().Where(evt => evt.LocalId == theEvent.ParentId).Single();
                        }
                    }

                    // Copying the ids makes the save target the existing record. For schedules,
                    // ScheduledEventId is also carried over, because the form fills that field
                    // only for history events.
                    if (theEvent != null)
                    {
                        CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - theEvent != null");
                        calendarEvt.HistoryEventId = theEvent.HistoryEventId;
                        calendarEvt.LocalId = theEvent.LocalId;
                        calendarEvt.ServerId = theEvent.ServerId;
                        calendarEvt.ParentId = theEvent.ParentId;
                        if (calendarEvt.IsSchedule)
                        {
                            calendarEvt.ScheduledEventId = theEvent.ScheduledEventId;
                        }
                        // The old copies are deleted before saving so that regeneration does not
                        // stack a second series. This uses the parent's local id copied just
                        // above.
                        if (theEvent.LocalId > 0)
                        {
                            //remove dummy (repetitive) calendar events
                            RemoveDummyCalendarEvents(calendarEvt);
                        }
                    }

                    CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - Going to save event...");
                    App.GeneralDatabase.SaveCalendarEvent(calendarEvt);

                    // History events also reach this check, since their name is empty.
                    // GenerateDummyCalendarEvents saves nothing for that name.
                    if (calendarEvt.ScheduleReoccurrenceName.ToLower() != "one time")
                    {
                        //generate dummy (repetitive) calendar events
                        GenerateDummyCalendarEvents(calendarEvt);
                    }

                    //Call the OnEventModificationFinished event.
                    OnEventModificationFinished?.Invoke(calendarEvt);
                }
                finally
                {
                    // Ends the busy state even when an exception passes on to the outer catch.
                    ViewModel.IsBusy = false;
                }

                CrossSimpleLogger.Current.Debug($"OnSaveBtnClick - Quiting the page...");
                // PopAsync is not awaited, so the sync below starts while the page is still being
                // removed.
                Navigation.PopAsync();

                QuickDataSynchronizer.Instance.Synchronize(false);

                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "OnSaveBtnClick"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "OnSaveBtnClick"), ex);
            }
        }

        private void OnCancelBtnClick(Object sender, EventArgs ea)
        {
            // Leaves without saving and without raising OnEventModificationFinished.
            Navigation.PopAsync();
        }

        private void OnScheduleToggled(Object sender, ToggledEventArgs ea)
        {
            // Keeps the two view-model flags mutually exclusive. Switching schedule on sets
            // history off, and the reverse.
            this.ViewModel.HistoryToggled = chkSchedule.IsToggled ? false : true;
        }

        private void OnHistoryToggled(Object sender, ToggledEventArgs ea)
        {
            this.ViewModel.ScheduleToggled = chkHistory.IsToggled ? false : true;
            // Switching to history reloads the linkable schedules. RefreshScheduledEventList
            // returns early when history is off or pickers are busy.
            RefreshScheduledEventList(sender, ea);
        }

        private void OnScheduledEventAssigned(Object sender, EventArgs ea)
        {
            // Code-driven selections happen while pickersBusy is set, so only user choices count
            // as manual.
            if (!pickersBusy)
            {
                scheduledEventManuallyAssigned = true;
            }
        }

        /// <summary>
        /// contactId must be a contact server id. A positive forceSelectScheduleEventId asks for
        /// that schedule to be selected once loaded.
        /// </summary>
        private void LoadScheduledEventsList(long contactId, long userId, DateTime eventDate, long mediumId, long forceSelectScheduleEventId)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "LoadScheduledEventsList"));
            try
            {
                ViewModel.IsBusy = true;

                // The continuation runs off the UI thread, so picker and dictionary updates are
                // posted to the main thread. A failed, faulted or empty answer only ends the busy
                // state.
                ApiConnector.Instance.GetScheduledEvents(contactId, userId, eventDate, mediumId).ContinueWith(t =>
                {
                    if (t.Status != TaskStatus.RanToCompletion || t.Result == null || !t.Result.success)
                    {
                        Device.BeginInvokeOnMainThread(() => ViewModel.IsBusy = false);
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            scheduledEvents = new Dictionary<string, long>();
                            string oldSelScheduledEventText = "";
                            // The old text is saved so that a manual choice can be found again in
                            // the rebuilt list.
                            if (pckScheduledEventId.SelectedIndex > -1)
                            {
                                oldSelScheduledEventText = pckScheduledEventId.Items[pckScheduledEventId.SelectedIndex];
                            }

                            pickersBusy = true;
                            scheduledEvents.Clear();
                            pckScheduledEventId.Items.Clear();
                            pckScheduledEventId.Items.Add(Strings.SelectScheduledEvent);

                            int index = 0;
                            int addedItemIndex = -1;
                            // Item i from the server lands at picker index i+1, after the prompt.
                            // For example, with forced id 42 and server ids 17 then 42, the items
                            // are prompt, ID[17], ID[42], and addedItemIndex becomes 2.
                            foreach (var item in t.Result.data)
                            {
                                string iEventDate = Classes.Utilities.DateTimeToSlashed_YYYYMMDD(Classes.Utilities.ConvertIsoDateTimeToDateTime(item.ScheduleDateTimeIso));
                                string newItem = $"{iEventDate} ({item.TypeName}) - {item.MediumName} {item.OwnerName}; ID[{item.Id}]";
                                pckScheduledEventId.Items.Add(newItem);
                                scheduledEvents.Add(newItem, Convert.ToInt64(item.Id));

                                if (forceSelectScheduleEventId > 0)
                                {
                                    if (item.Id == forceSelectScheduleEventId)
                                    {
                                        addedItemIndex = (index + 1);
                                    }
                                }
                                else if (theEvent != null && chkHistory.IsToggled)
                                {
                                    if (theEvent.ScheduledEventId == item.Id)
                                    {
                                        addedItemIndex = (index + 1);
                                    }
                                }
                                index++;
                            }

                            // Selection priority: first the forced id when found, which also marks
                            // the choice as manual so later reloads keep it; then a previous
                            // manual choice restored by text, where IndexOf returns -1 and leaves
                            // nothing selected if that text is gone; then the edited event's link;
                            // else the prompt.
                            if (forceSelectScheduleEventId > 0 && addedItemIndex > -1)
                            {
                                pckScheduledEventId.SelectedIndex = addedItemIndex;
                                scheduledEventManuallyAssigned = true;
                            }
                            else if (oldSelScheduledEventText != "" && scheduledEventManuallyAssigned)
                            {
                                int posOldSelScheduledEventText = pckScheduledEventId.Items.IndexOf(oldSelScheduledEventText);
                                pckScheduledEventId.SelectedIndex = posOldSelScheduledEventText;
                            }
                            else
                            {
                                if (addedItemIndex > -1)
                                {
                                    pckScheduledEventId.SelectedIndex = addedItemIndex;
                                }
                                else
                                {
                                    pckScheduledEventId.SelectedIndex = 0;
                                }
                            }

                            pickersBusy = false;
                            ViewModel.IsBusy = false;
                        });
                    }
                });
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "LoadScheduledEventsList"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "LoadScheduledEventsList"), ex);
            }
        }

        private void RefreshScheduledEventList(Object sender, EventArgs ea)
        {
            CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodEntered, "RefreshScheduledEventList"));
            try
            {
                if (!chkHistory.IsToggled || pickersBusy)
                {
                    return;
                }

                // The server query takes the contact's server id, so a contact known only locally
                // gets no list.
                if (this.ViewModel.SelectedContact == null || dtpEventDate.Date == DateTime.MinValue || !this.ViewModel.SelectedContact.IdIsServerId)
                {
                    return;
                }

                CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - userList: {JsonConvert.SerializeObject(userList)}");
                string selUserName = pckUser.Items[pckUser.SelectedIndex];
                if (!String.IsNullOrEmpty(selUserName))
                {
                    selUserName = selUserName.ToLower();
                }
                CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - selUserName: {selUserName}");
                // The user is matched by UserName case-insensitively. First throws if no user has
                // that name, and the catch below logs it.
                long userId = userList.Where(rec => rec.UserName.ToLower() == selUserName).Select(rec => rec.ServerId).First();
                CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - userId: {userId}");

                DateTime eventDate = dtpEventDate.Date + dtpEventTime.Time;

                // Stays 0 when the communication prompt is selected.
                long mediumId = 0;
                if (pckCommunicationType.SelectedIndex > 0)
                {
                    string commTypeName = pckCommunicationType.Items[pckCommunicationType.SelectedIndex];
                    CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - commTypeName: {commTypeName}");
                    CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - commTypeList: {JsonConvert.SerializeObject(commTypeList)}");
                    mediumId = commTypeList.Where(rec => rec.Title == commTypeName).Select(rec => rec.ServerId).First();
                    CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - mediumId: {mediumId}");
                }

                CrossSimpleLogger.Current.Debug($"RefreshScheduledEventList - going to LoadScheduledEventList...");
                // No forced id, so the selection follows the manual, edit-link or prompt rules.
                LoadScheduledEventsList(Convert.ToInt64(this.ViewModel.SelectedContact.ServerId), userId, eventDate, mediumId, 0);
                CrossSimpleLogger.Current.Debug(String.Format(Strings.MethodFinished, "RefreshScheduledEventList"));
            }
            catch (Exception ex)
            {
                CrossSimpleLogger.Current.Error(String.Format(Strings.MethodException, "RefreshScheduledEventList"), ex);
            }
        }

        private void OnCreateHistoryBtnClick(Object sender, EventArgs ea)
        {
            // The history event links to the schedule by its ServerId, so a schedule that exists
            // only locally cannot have one.
            if (theEvent.ServerId == null || theEvent.ServerId == 0)
            {
                DisplayAlert(Strings.Warning, Strings.CantCreateHistoryEvent, Strings.OK);
                return;
            }

            Navigation.PopAsync();
            // The constructor changes theEvent in place. Any holder of this object sees it become
            // a history event starting now.
            Navigation.PushAsync(new NewEventPage(true, theEvent));
        }
    }
}
