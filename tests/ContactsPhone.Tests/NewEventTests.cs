/*
 * Drives the calendar's new-event page headlessly against a local CRM server. It covers
 * required-field checks, weekly schedules with their generated occurrences, history events linked
 * to a scheduled event, and editing. The constructor logs in with the contacts database, stores
 * "False" in settings slot 7 and opens the Calendar page. Tests then open the event page from the
 * calendar's Add action and pick contacts through the search list. With slot 7 at "False", saved
 * events stay in the local general database, where the tests read them; the last test stores
 * "True" instead and reads its results from the server's data.
 */
using System;
using System.Linq;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;

namespace ContactsPhone.Tests
{
    public class NewEventTests : ServerTestBase
    {
        readonly CalendarPage calendar;
        /// <summary>
        /// The 15th exists in every month, so the date stays inside the current month's view and
        /// TapDay(15) always finds it.
        /// </summary>
        readonly DateTime day = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);

        public NewEventTests()
        {
            var root = LogInWithContactsDatabase();
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
            calendar = (CalendarPage)Open(root, "Calendar");
            // Waits for the calendar's first load, so later taps and row lookups see a settled
            // DayEventsList.
            Ui.WaitUntil(() => !((CalendarViewModel)calendar.BindingContext).IsBusy);
        }

        NewEventPage OpenNew()
        {
            calendar.Activate("Add");
            return (NewEventPage)HeadlessForms.VisiblePage;
        }

        /// <summary>
        /// Typing the last name fills the page's only ListView with matches, and selecting the
        /// first match fills the contact entry. Single throws if the page holds more than one
        /// ListView, and First throws when nothing matches.
        /// </summary>
        static void PickContact(NewEventPage page, string lastName)
        {
            page.Type("txtContact", lastName);
            var list = page.All().OfType<ListView>().Single();
            list.SelectedItem = list.ItemsSource.Cast<ContactAccountSelection>().First();
        }

        [Fact]
        public void ScheduledEvent_EachFieldRequired_SavedWithRecurrence_EditToOneTimeRemovesChildren()
        {
            var page = OpenNew();
            void SaveRefused()
            {
                page.Activate("Save");
                Assert.Same(page, HeadlessForms.VisiblePage);
                Assert.Empty(App.GeneralDatabase.GetCalendarEvents());
            }
            // For each of the four fields, reads the file of the single Image in the same layout
            // as the field, which is that field's valid or invalid marker; the contact entry is
            // not among them.
            string[] Shown() => new[] { "pckUser", "pckCommunicationType", "dtpEventDate", "pckScheduleType" }
                .Select(field => ((FileImageSource)((Layout<View>)page.Named<View>(field).Parent).Children.OfType<Image>().Single().Source).File).ToArray();
            SaveRefused();
            // Before any input, only the user and the date count as valid; communication type and
            // schedule type are flagged.
            Assert.Equal(new[] { "success.png", "error.png", "success.png", "error.png" }, Shown());
            PickContact(page, "Smith");
            Assert.Equal("Smith, Ann", page.Named<Entry>("txtContact").Text);
            // A contact alone is not enough: the missing communication type still blocks the save.
            SaveRefused();
            page.Named<Picker>("pckCommunicationType").Choose("Call");
            SaveRefused();
            // Once Call is chosen, only the schedule type is still flagged.
            Assert.Equal(new[] { "success.png", "success.png", "success.png", "error.png" }, Shown());
            page.Named<Picker>("pckScheduleType").Choose("Weekly");
            page.Named<DatePicker>("dtpEventDate").Date = day;
            page.Named<TimePicker>("dtpEventTime").Time = new TimeSpan(10, 0, 0);
            page.Type("txtRemarks", "Weekly call");
            page.Activate("Save");

            Assert.Same(calendar, HeadlessForms.VisiblePage);
            var events = App.GeneralDatabase.GetCalendarEvents();
            // The series head is the row with no parent id, stored as either null or 0.
            var parent = events.Single(e => e.ParentId == null || e.ParentId == 0);
            // The picked contact is stored by server id 1000 with IsOwnerIdServerId 1, Weekly is
            // stored as recurrence type 3, and the start joins the picked date with the 10:00
            // time.
            Assert.Equal((1000L, 1, 1L, true, 1L, (long?)3, "Weekly call", day.AddHours(10)),
                (parent.OwnerId, parent.IsOwnerIdServerId, parent.UserId, parent.IsSchedule, parent.MediumId, parent.ScheduleReoccurrenceTypeId, parent.Remarks, parent.StartDate));
            // Each child row is one weekly occurrence after the head: 52 rows, the first 7 days
            // after the start and the last 364 days after it, all at 10:00.
            Assert.Equal(Enumerable.Range(1, 52).Select(w => day.AddHours(10).AddDays(7 * w)), events.Where(e => e.ParentId == parent.LocalId).Select(e => e.StartDate));

            var model = (CalendarViewModel)calendar.BindingContext;
            Ui.WaitUntil(() => !model.IsBusy);
            calendar.TapDay(15);
            // Opens the series head through the Edit action of its row in the 15th's event list.
            calendar.RowAction(model.DayEventsList.Single(e => e.EventObject.LocalId == parent.LocalId), "Edit").Activate();
            var edit = (NewEventPage)HeadlessForms.VisiblePage;
            edit.Named<Picker>("pckScheduleType").Choose("One Time");
            edit.Activate("Save");

            // Switching to One Time deletes the 52 children and keeps the head row under its local
            // id, now with recurrence type 1 and the same remarks.
            var saved = App.GeneralDatabase.GetCalendarEvents().Single();
            Assert.Equal((parent.LocalId, (long?)1, "Weekly call"), (saved.LocalId, saved.ScheduleReoccurrenceTypeId, saved.Remarks));
        }

        [Fact]
        public void HistoryEvent_AssignedToOneOfTheContactsScheduledEvents()
        {
            // Adds a one-time server schedule for contact 1001, dated yesterday at 09:00; the
            // contact picked by last name below is matched to that id.
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 960, OwnerId = 1001, UserId = 1, User = "anna", IsActive = true, MediumId = 1, MediumName = "Call", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = DateTime.Today.AddDays(-1).ToString("yyyy-MM-ddT09:00:00"), OwnerName = "Bob Jones" });
            var page = OpenNew();
            // Turning on the history switch turns the schedule switch off.
            page.Named<Switch>("chkHistory").IsToggled = true;
            Assert.False(page.Named<Switch>("chkSchedule").IsToggled);
            page.Named<Picker>("pckCommunicationType").Choose("Call");
            PickContact(page, "Jones");
            var scheduled = page.Named<Picker>("pckScheduledEventId");
            // The scheduled-event picker fills only once the contact is known; its two items are
            // an entry at index 0 and the contact's one schedule after it.
            Ui.WaitUntil(() => scheduled.Items.Count == 2);
            scheduled.SelectedIndex = 1;
            page.Activate("Save");

            var history = App.GeneralDatabase.GetCalendarEvents().Single();
            // A history row is not a schedule, has recurrence type 0 and carries the chosen
            // schedule's server id, 960.
            Assert.Equal((false, 1001L, (long?)960, (long?)0), (history.IsSchedule, history.OwnerId, history.ScheduledEventId, history.ScheduleReoccurrenceTypeId));
        }

        [Fact]
        public void Edit_OwnerByLocalIdListsItsSchedules_OwnerNotStoredLocallyLeavesTheContactEmpty()
        {
            // Schedule 970 belongs to owner 1009, which the local contacts database does not hold.
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 960, OwnerId = 1001, UserId = 1, User = "anna", IsActive = true, MediumId = 1, MediumName = "Call", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = day.AddHours(9).ToString("yyyy-MM-ddTHH:mm:ss"), OwnerName = "Bob Jones" });
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 970, OwnerId = 1009, UserId = 1, User = "anna", IsActive = true, MediumId = 2, MediumName = "Email", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = day.AddHours(11).ToString("yyyy-MM-ddTHH:mm:ss"), Remarks = "Offer" });
            var bob = App.ContactsDatabase.GetContactFullByServerId(1001).LocalId;
            // A local history event whose owner is the contact's local id (IsOwnerIdServerId 0),
            // linked to schedule 960 and placed at 16:00 on the 15th.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = bob, IsOwnerIdServerId = 0, IsActive = 1, MediumId = 1, MediumName = "Call", Title = "Bob Jones", StartDate = day.AddHours(16), UserId = 1, ScheduledEventId = 960, ScheduleReoccurrenceName = "" });
            var model = (CalendarViewModel)calendar.BindingContext;
            // Moving one month forward and back reloads the current month after the server and
            // local rows above were added; each move waits for its load to finish.
            foreach (var arrow in new[] { "right", "left" })
            {
                calendar.TapImage(arrow);
                Ui.WaitUntil(() => !model.IsBusy);
            }
            // Switches the calendar's list mode by tapping its image, opens the 15th and edits the
            // single row that matches.
            NewEventPage Edit(string mode, Func<CalendarEvent, bool> which)
            {
                calendar.TapImage(mode);
                calendar.TapDay(day.Day);
                calendar.RowAction(model.DayEventsList.Single(e => which(e.EventObject)), "Edit").Activate();
                return (NewEventPage)HeadlessForms.VisiblePage;
            }

            var history = Edit("history", e => e.OwnerId == bob);
            var scheduled = history.Named<Picker>("pckScheduledEventId");
            // Schedule 960 is preselected even though the history row names its owner by local id.
            Ui.WaitUntil(() => scheduled.SelectedIndex == 1);
            Assert.EndsWith("ID[960]", scheduled.Items[1]);
            ((NavigationPage)calendar.Parent).Back();
            Ui.WaitUntil(() => !model.IsBusy);

            var unknown = Edit("schedule", e => e.ServerId == 970);
            // The contact entry stays empty because owner 1009 is not stored locally; its Text may
            // be null, hence the empty-string fallback. Medium and remarks still come from the
            // schedule.
            Assert.Equal(("", "Email", "Offer"), (unknown.Named<Entry>("txtContact").Text ?? "", unknown.Named<Picker>("pckCommunicationType").SelectedItem, unknown.Named<Editor>("txtRemarks").Text));
            // The test ends only after the page's activity indicator stops.
            Ui.WaitUntil(() => !unknown.All().OfType<ActivityIndicator>().Single().IsRunning);
        }

        [Fact]
        public void SyncedRepeatingSchedule_ShownOnEachDate_HistoryFromItsEditPageLinksToIt()
        {
            Server.Data.Schedules.Clear();
            // With slot 7 at "True", saved events go to the server and leave the local table,
            // which the waits on an empty table below rely on.
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "True" });
            // Two days ahead at 09:00 can fall in the next month; the right-arrow tap below
            // handles that case.
            var start = DateTime.Today.AddDays(2).AddHours(9);
            var page = OpenNew();
            PickContact(page, "Jones");
            page.Named<Picker>("pckCommunicationType").Choose("Call");
            page.Named<Picker>("pckScheduleType").Choose("Weekly");
            page.Named<DatePicker>("dtpEventDate").Date = start.Date;
            page.Named<TimePicker>("dtpEventTime").Time = start.TimeOfDay;
            page.Activate("Save");
            Ui.WaitUntil(() => App.GeneralDatabase.GetCalendarEvents().Count == 0);
            // Single holds because the server's schedule list was cleared first.
            var id = Server.Data.Schedules.Single().Id;

            var model = (CalendarViewModel)calendar.BindingContext;
            if (start.Month != DateTime.Today.Month)
                calendar.TapImage("right");
            // Lists the weekly days in the start's month. For example, a start on the 3rd of a
            // 31-day month gives 3, 10, 17, 24 and 31. Five offsets of up to 28 days cover any
            // month from any start day, and days that spill into the next month are dropped.
            var weekly = Enumerable.Range(0, 5).Select(w => start.AddDays(7 * w)).Where(d => d.Month == start.Month).Select(d => d.Day).ToArray();
            Ui.WaitUntil(() => !model.IsBusy && calendar.DaysWithDots().SequenceEqual(weekly));

            calendar.TapDay(start.Day);
            calendar.RowAction(model.DayEventsList.Single(), "Edit").Activate();
            var edit = (NewEventPage)HeadlessForms.VisiblePage;
            // Creating a history event from the schedule's edit page pushes a second, separate
            // NewEventPage.
            edit.Click("Create history event");
            var history = Assert.IsType<NewEventPage>(HeadlessForms.VisiblePage);
            Assert.NotSame(edit, history);
            var scheduled = history.Named<Picker>("pckScheduledEventId");
            Ui.WaitUntil(() => scheduled.SelectedIndex > 0);
            // The preselected item reads as date, recurrence name, medium, contact name and the
            // schedule's server id.
            Assert.Equal($"{start:yyyy/MM/dd} (Weekly) - Call Bob Jones; ID[{id}]", scheduled.Items[scheduled.SelectedIndex]);
            history.Activate("Save");
            Ui.WaitUntil(() => App.GeneralDatabase.GetCalendarEvents().Count == 0);
            // The history is stored for contact 1001 together with the schedule's server id.
            Assert.Contains(Server.Data.Histories, h => h.OwnerId == 1001 && h.ScheduleEventId == id);
        }
    }
}
