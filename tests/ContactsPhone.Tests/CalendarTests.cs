/*
 * Drives the calendar page on the headless platform against the test server. Each test starts
 * logged in with a contacts database and seeds server schedules and a history, plus one unsynced
 * local event, all placed relative to the current month. The tests then check which days show dots
 * in the month grid, the day list, schedule versus history mode, month paging (also offline), the
 * search form's user filter and each event row's actions. Every action that reloads data is
 * followed by a wait until the view model is no longer busy.
 */
using System;
using System.IO;
using System.Linq;
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class CalendarTests : ServerTestBase
    {
        readonly CalendarPage page;
        readonly CalendarViewModel model;
        /// <summary>
        /// The first day of the current month, so AddDays(9) lands on the 10th and each dot day is
        /// the added days plus one.
        /// </summary>
        readonly DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        static string Iso(DateTime date) => date.ToString("yyyy-MM-ddTHH:mm:ss");

        public CalendarTests()
        {
            var root = LogInWithContactsDatabase();
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
            Server.Data.Schedules.Clear();
            Server.Data.Histories.Clear();
            // Seeds: a schedule for user 1 on the 10th at 10:00 for owner 1001, user 2's schedule
            // on the 20th, user 1's schedule on the 5th of next month, and a history on the 3rd.
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 900, OwnerId = 1001, UserId = 1, User = "anna", IsActive = true, MediumId = 1, MediumName = "Call", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = Iso(month.AddDays(9).AddHours(10)), Remarks = "Pricing" });
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 901, OwnerId = 1000, UserId = 2, User = "bob", IsActive = true, MediumId = 3, MediumName = "Meeting", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = Iso(month.AddDays(19).AddHours(9)) });
            Server.Data.Schedules.Add(new ContactCommunicationSchedule { Id = 902, OwnerId = 1002, UserId = 1, User = "anna", IsActive = true, MediumId = 2, MediumName = "Email", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = Iso(month.AddMonths(1).AddDays(4).AddHours(9)) });
            Server.Data.Histories.Add(new ContactCommunicationHistory { Id = 950, OwnerId = 1001, UserId = 1, User = "anna", IsActive = true, TypeId = 1, TypeName = "Call", ContactDateTimeIso = Iso(month.AddDays(2).AddHours(15)), Note = "Intro" });
            // A local row with no server id, on the 10th at 14:00, which later tests single out by
            // its null ServerId.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, IsSchedule = true, IsActive = 1, MediumId = 2, MediumName = "Email", Title = "Ann Smith", StartDate = month.AddDays(9).AddHours(14), UserId = 1 });
            page = (CalendarPage)Open(root, "Calendar");
            model = (CalendarViewModel)page.BindingContext;
            Ui.WaitUntil(() => !model.IsBusy);
        }

        /// <summary>Returns from a pushed page; the calendar reloads its month.</summary>
        void Back()
        {
            ((NavigationPage)page.Parent).Back();
            Ui.WaitUntil(() => !model.IsBusy);
        }

        /// <summary>
        /// The row's context menu item, as a long press would offer it, for the event at that index
        /// of the day list.
        /// </summary>
        MenuItem EventAction(int index, string action) => page.RowAction(model.DayEventsList[index], action);

        [Fact]
        public void MonthGrid_MonthChange_DayList_AndModes()
        {
            // Only the 10th has dots: user 1's server and local events fall there, the 20th
            // belongs to user 2 and the 5th is in the next month.
            Assert.Equal(new[] { 10 }, page.DaysWithDots());
            var labels = page.Named<Grid>("theGrid").Children.OfType<Label>().ToList();
            var tenth = labels.First(l => l.Text == "10" && l.GestureRecognizers.Count > 0);
            // Row 0 holds the weekday headers, and the header in the 10th's column shows the first
            // two letters of that date's English day name.
            Assert.Equal(month.AddDays(9).DayOfWeek.ToString().Substring(0, 2), labels.Single(l => Grid.GetRow(l) == 0 && Grid.GetColumn(l) == Grid.GetColumn(tenth)).Text);

            page.TapDay(10);
            Assert.True(model.EventsVisible);
            // Sorted by time, because the test does not rely on the order of the list.
            Assert.Equal(new[] { ("10:00", "Bob Jones - Pricing"), ("14:00", "Ann Smith") }, model.DayEventsList.Select(e => (e.EventTime, e.EventDescription)).OrderBy(e => e.Item1));
            page.Click("Month");
            Assert.False(model.EventsVisible);

            page.TapImage("history");
            // History mode marks only the day of the seeded history, the 3rd.
            Assert.Equal(new[] { 3 }, page.DaysWithDots());
            page.TapImage("schedule");

            page.TapImage("right");
            Ui.WaitUntil(() => !model.IsBusy);
            Assert.Equal(month.AddMonths(1).Month, model.CurrentMonth.Month);
            Assert.Equal(new[] { 5 }, page.DaysWithDots());
            page.TapImage("left");
            Ui.WaitUntil(() => !model.IsBusy);
            Assert.Equal(new[] { 10 }, page.DaysWithDots());

            // With the network off, the next month shows only this local event on the 15th and not
            // the server's schedule on the 5th.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, IsSchedule = true, IsActive = 1, MediumId = 2, MediumName = "Email", Title = "Ann Smith", StartDate = month.AddMonths(1).AddDays(14).AddHours(9), UserId = 1 });
            Environment.SetEnvironmentVariable("DEVICE_NETWORK", "off");
            page.TapImage("right");
            Ui.WaitUntil(() => !model.IsBusy);
            Assert.Equal(new[] { 15 }, page.DaysWithDots());
        }

        [Fact]
        public void SearchForm_OtherUser_Apply_Clear_Cancel()
        {
            page.Activate("Search");
            Assert.True(model.SearchPanelVisible);
            var users = page.Named<Picker>("pckUsers");
            // Filtering by bob shows only his event on the 20th; Clear resets the picker to the
            // logged-in anna, and Cancel undoes the pick of carl.
            users.SelectedIndex = users.Items.IndexOf("bob");
            page.Click("Apply");
            Ui.WaitUntil(() => !model.IsBusy);
            Assert.Equal(new[] { 20 }, page.DaysWithDots());

            page.Activate("Search");
            page.Click("Clear");
            Assert.Equal("anna", users.Items[users.SelectedIndex]);
            page.Click("Apply");
            Ui.WaitUntil(() => !model.IsBusy);
            Assert.Equal(new[] { 10 }, page.DaysWithDots());

            page.Activate("Search");
            users.SelectedIndex = users.Items.IndexOf("carl");
            page.Click("Cancel");
            Assert.Equal("anna", users.Items[users.SelectedIndex]);
        }

        [Fact]
        public void AddEvent_AndEventActions()
        {
            page.Activate("Add");
            Assert.IsType<NewEventPage>(HeadlessForms.VisiblePage);
            Back();

            page.TapDay(10);
            var server = model.DayEventsList.FindIndex(e => e.EventObject.ServerId == 900);
            EventAction(server, "Call").Activate();
            EventAction(server, "Text").Activate();
            EventAction(server, "Email").Activate();
            // Files are named by timestamp, so sorted names follow the order call, text, email;
            // owner 1001's phone and e-mail head each file.
            Ui.WaitUntil(() => Directory.Exists(Path.Combine(DataFolder, "outbox")) && Directory.GetFiles(Path.Combine(DataFolder, "outbox")).Length == 3);
            Assert.Equal(new[] { "To: 5550201", "To: 5550201", "To: bob.jones@example.com" },
                Directory.GetFiles(Path.Combine(DataFolder, "outbox")).OrderBy(f => f).Select(f => File.ReadAllLines(f)[0]));

            EventAction(server, "Create history").Activate();
            var history = Assert.IsType<NewEventPage>(HeadlessForms.VisiblePage);
            Assert.True(history.Named<Switch>("chkHistory").IsToggled);
            Back();

            EventAction(server, "Edit").Activate();
            var edit = Assert.IsType<NewEventPage>(HeadlessForms.VisiblePage);
            Assert.Equal("Pricing", edit.Named<Editor>("txtRemarks").Text);
            Back();

            page.TapDay(10);
            var local = model.DayEventsList.Single(e => e.EventObject.ServerId == null);
            page.RowAction(local, "Create history").Activate();
            // The unsynced local event has no server id, so creating a history from it is refused
            // with this alert.
            Ui.WaitUntil(() => HeadlessForms.Alerts.Any(a => a.Message == Resources.Strings.CantCreateHistoryEvent));
            page.RowAction(local, "Delete").Activate();
            Ui.WaitUntil(() => !model.IsBusy && model.DayEventsList.Count == 1);
            page.RowAction(model.DayEventsList.Single(e => e.EventObject.ServerId == 900), "Delete").Activate();
            Ui.WaitUntil(() => !model.IsBusy);

            Assert.Empty(page.DaysWithDots());
            // Leaves aside the Call and Email rows that the actions logged; what remains is event
            // 900 itself, kept locally as an inactive row with its server id after being deleted.
            var removal = App.GeneralDatabase.GetCalendarEvents().Where(e => e.MediumName != "Call" && e.MediumName != "Email" || e.ServerId == 900).Single();
            Assert.Equal(((long?)900, 0), (removal.ServerId, removal.IsActive));
        }
    }
}
