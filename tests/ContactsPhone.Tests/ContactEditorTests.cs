/*
 * Drives the contact editor through the headless UI against the test server and then checks what
 * was written to the contacts database. The first test creates a contact. Save is refused while
 * the owner, region and referral validators all fail. Once the form is filled, the new contact and
 * its phone, address and search-term rows are stored locally as dirty with no server id. The
 * second test edits an existing contact. Cancel leaves the stored row untouched, while Save writes
 * the changes. A push followed by a pull then shows that the server accepted the region change.
 */
using System.Linq;
using ContactsPhone.Classes;
using ContactsPhone.Controls;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    /// <summary>
    /// Each instance logs in with a prepared contacts database and opens the Contacts page, so
    /// every test starts from that page.
    /// </summary>
    public class ContactEditorTests : ServerTestBase
    {
        readonly RootPage root;
        readonly ContactsPage contacts;

        public ContactEditorTests()
        {
            root = LogInWithContactsDatabase();
            contacts = (ContactsPage)Open(root, "Contacts");
            // Slot 7 is the value GetAutoSync reads, as the database tests show. Storing "False"
            // turns automatic sync off, so the only syncing here comes from the explicit Push and
            // Pull clicks.
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
        }

        [Fact]
        public void NewContact_RefusedWhileInvalid_SavedDirtyWithItsRows_ShownInTheList()
        {
            // The search runs first so the list is refreshed on return. That lets the final
            // assertion see the new contact under the same phrase.
            contacts.Type("txtPhrase", "evans");
            contacts.Click("Search");
            contacts.Activate("Add");
            var editor = (ContactEditorPage)((NavigationPage)contacts.Parent).CurrentPage;
            // The editor is a tabbed page, and the page actually shown is its basics tab. The
            // basics tab and the editor share one view model.
            var basics = (ContactEditorPage_Basics)HeadlessForms.VisiblePage;
            var model = (ContactEditorViewModel)basics.BindingContext;

            // An empty form must be refused. The editor stays current, all three validator images
            // switch to the error image, and nothing matching the phrase reaches the database.
            editor.Activate("Save");
            Assert.Same(editor, ((NavigationPage)contacts.Parent).CurrentPage);
            Assert.Equal(("error.png", "error.png", "error.png"), (model.OwnersValidatorImage, model.RegionsValidatorImage, model.ReferralsValidatorImage));
            Assert.Empty(App.ContactsDatabase.GetContactsContaining("evans"));

            basics.Type("txtSalutation", "Dr");
            basics.Type("txtFirstName", "Eve");
            basics.Type("txtLastName", "Evans");
            basics.Type("txtEmail", "eve@example.com");
            // The account is given as free text in the autocomplete. The saved contact is later
            // linked to an account row with that name.
            basics.Named<Syncfusion.SfAutoComplete.XForms.SfAutoComplete>("pckAccounts").Text = "Acme";
            var phones = basics.Named<StackLayout>("pnlPhones");
            phones.All().OfType<Entry>().First().Text = "555-0404";
            // The phone and address rows are already present in the panels and are filled in
            // place. The address controls are told apart by ClassId because each row holds several
            // entries and pickers.
            phones.All().OfType<Picker>().First().Choose("Cell");
            var address = basics.Named<StackLayout>("pnlAddresses");
            address.All().OfType<Entry>().First().Text = "5 Pine St";
            address.All().OfType<Entry>().Single(e => e.ClassId == "city").Text = "Dayton";
            address.All().OfType<Picker>().Single(p => p.ClassId == "type").Choose("Billing");
            address.All().OfType<Picker>().Single(p => p.ClassId == "state").Choose("OH");
            // Modify opens a multi-select owner page, and Confirm returns to the editor. Regions
            // and referrals, by contrast, are ticked directly on the view model's term lists.
            basics.Click("Modify");
            var owners = (SelectMultipleBasePage<OwnerUser>)HeadlessForms.VisiblePage;
            owners.WrappedItems.Single(w => w.Item.Title == "bob").IsSelected = true;
            owners.Click("Confirm");
            model.Regions.Single(r => r.TermName == "South").IsSelected = true;
            model.Referrals.Single(r => r.TermName == "Web").IsSelected = true;

            editor.Activate("Save");

            Assert.Same(contacts, HeadlessForms.VisiblePage);
            // Saving pops back to the list, which now shows the new contact under its title "Last,
            // First".
            Assert.Equal(new[] { "Evans, Eve" }, ((ContactsViewModel)contacts.BindingContext).ContactsList.SelectMany(g => g).Select(c => c.Title));
            var db = App.ContactsDatabase;
            var eve = db.GetContactsContaining("evans").Single();
            // The chosen owner is stored as the text of its server id (2, the same id the
            // auto-login test sees for that user). IsDirty is 1 and ServerId is null because
            // nothing has been pushed yet.
            Assert.Equal(("Dr", "eve@example.com", "2", 1, (long?)null), (eve.Salutation, eve.Email, eve.OwnersIds, eve.IsDirty, eve.ServerId));
            Assert.Equal("Acme", db.GetAccountFull(eve.AccountLocalId.Value).Name);
            // The child rows are saved dirty as well, so a later push sends them along with the
            // contact.
            Assert.Equal(new[] { ("555-0404", "Cell", 1) }, db.GetContactFullPhonesByParent(eve.LocalId).Select(p => (p.PhoneNumber, p.PhoneType, p.IsDirty)));
            Assert.Equal(new[] { ("5 Pine St", "Dayton", "OH", "Billing") }, db.GetContactFullAddressesByParent(eve.LocalId).Select(a => (a.Street, a.City, a.State, a.AddressType)));
            Assert.Equal(new[] { "South", "Web" }, db.GetContactFullSearchTermsByParent(eve.LocalId).Select(t => t.TermName).OrderBy(t => t));
        }

        [Fact]
        public void EditContact_SaveChangesAPhoneAndARegion_CancelLeavesTheDatabase()
        {
            contacts.Type("txtPhrase", "ann");
            contacts.Click("Search");
            var db = App.ContactsDatabase;
            var ann = db.GetContactFullByServerId(1000);
            // Row() is re-evaluated on each call because the list is rebuilt after every return
            // from the editor. The search is expected to match exactly one contact.
            ContactListItem Row() => ((ContactsViewModel)contacts.BindingContext).ContactsList.SelectMany(g => g).Single();

            contacts.RowAction(Row(), "Detail").Activate();
            var basics = (ContactEditorPage_Basics)HeadlessForms.VisiblePage;
            basics.Type("txtFirstName", "Annie");
            ((Page)basics.Parent).Activate("Cancel");
            Assert.Same(contacts, HeadlessForms.VisiblePage);
            // Cancel discards the typed first name. The stored name is unchanged and the row stays
            // clean (IsDirty 0).
            Assert.Equal(("Ann", 0), (db.GetContactFull(ann.LocalId).FirstName, db.GetContactFull(ann.LocalId).IsDirty));

            contacts.RowAction(Row(), "Detail").Activate();
            basics = (ContactEditorPage_Basics)HeadlessForms.VisiblePage;
            basics.Type("txtFirstName", "Annie");
            // Blanking a phone's number and resetting its type picker to the placeholder removes
            // that phone from the contact.
            basics.Named<StackLayout>("pnlPhones").All().OfType<Entry>().Single(e => e.Text == "555-0102").Text = "";
            basics.Named<StackLayout>("pnlPhones").All().OfType<Picker>().ElementAt(1).Choose(Resources.Strings.SelectPhoneType);
            var regions = ((ContactEditorViewModel)basics.BindingContext).Regions;
            regions.Single(r => r.TermName == "North").IsSelected = false;
            regions.Single(r => r.TermName == "South").IsSelected = true;
            ((Page)basics.Parent).Activate("Save");

            Assert.Same(contacts, HeadlessForms.VisiblePage);
            Assert.Equal(("Annie", 1), (db.GetContactFull(ann.LocalId).FirstName, db.GetContactFull(ann.LocalId).IsDirty));
            // With false passed, inactive phones are listed too. The removed phone keeps its
            // number but has IsActive 0, so it is deactivated rather than deleted.
            Assert.Equal(new[] { ("555-0101", 1), ("555-0102", 0) }, db.GetContactFullPhonesByParent(ann.LocalId, false).Select(p => (p.PhoneNumber, p.IsActive)));
            Assert.Equal(new[] { "Smith, Annie" }, ((ContactsViewModel)contacts.BindingContext).ContactsList.SelectMany(g => g).Select(c => c.Title));

            var sync = OpenSettingsTab<SettingsPage_Sync>(root, "pageSync");
            sync.Click("Push Unsaved Work");
            // A push clears the dirty flag once the server has taken the change. The test polls
            // because the sync runs in the background.
            Ui.WaitUntil(() => db.GetContactFull(ann.LocalId)?.IsDirty == 0);
            sync.Click("Pull Down Contacts");
            Ui.WaitUntil(() => HeadlessForms.Alerts.Any(a => a.Message == Resources.Strings.AccountsAndContactsUpdated));
            // After the pull, the contact is looked up again by its server id. The terms now read
            // South and Web, so the region swap survived the round trip while the referral that
            // was already set stayed.
            Assert.Equal(new[] { "South", "Web" }, db.GetContactFullSearchTermsByParent(db.GetContactFullByServerId(1000).LocalId).Select(t => t.TermName).OrderBy(t => t));
        }
    }
}

namespace ContactsPhone.Tests
{
    /// <summary>
    /// Checks the editor's schedule and history tabs. Each tab merges events from the server with
    /// events saved in the general database for the contact's server id 1000.
    /// </summary>
    public class ContactEditorTabsTests : ServerTestBase
    {
        [Fact]
        public void ScheduleAndHistoryTabs_ListServerAndLocalEvents_AddOpensANewEventForTheContact()
        {
            var contacts = (ContactsPage)Open(LogInWithContactsDatabase(), "Contacts");
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
            // IsOwnerIdServerId 1 ties these local events to the contact by server id rather than
            // local id.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, IsSchedule = true, IsActive = 1, MediumName = "Email", StartDate = new System.DateTime(2026, 12, 22, 8, 0, 0), UserId = 1 });
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, IsSchedule = false, IsActive = 1, MediumName = "Call", StartDate = new System.DateTime(2026, 12, 2, 8, 0, 0), UserId = 1, Remarks = "Local call" });
            contacts.Type("txtPhrase", "ann");
            contacts.Click("Search");
            contacts.RowAction(((ContactsViewModel)contacts.BindingContext).ContactsList.SelectMany(g => g).Single(), "Detail").Activate();
            var editor = (ContactEditorPage)((NavigationPage)contacts.Parent).CurrentPage;
            var model = (ContactEditorViewModel)editor.BindingContext;

            // The event lists load asynchronously, so the test waits until both are non-null
            // before reading them.
            Ui.WaitUntil(() => model.ScheduledEvents != null && model.HistoryEvents != null);
            // The locally saved schedule event appears next to one supplied by the server. Each
            // medium is shown as its image file name.
            Assert.Equal(new[] { ("2026/12/22 08:00", "email.png"), ("2026/12/15 10:00", "call.png") }, model.ScheduledEvents.Select(e => (e.ScheduleDateTime, e.MediumImage)));
            // Server history entries carry a Note, and local ones fall back to their cached
            // event's Remarks. The list is sorted here because only membership is checked.
            Assert.Equal(new[] { "Introduced the new range", "Local call" }, model.HistoryEvents.Select(e => e.Note ?? e.CachedEvent.Remarks).OrderBy(n => n));

            editor.CurrentPage = editor.Named<ContactEditorPage_Schedule>("pageSchedule");
            // Add event on the schedule tab opens a new event page with the contact's name filled
            // in and the schedule switch on.
            editor.CurrentPage.Click("Add event");

            var newEvent = Assert.IsType<NewEventPage>(HeadlessForms.VisiblePage);
            Assert.Equal("Ann Smith", newEvent.Named<Entry>("txtContact").Text);
            Assert.True(newEvent.Named<Switch>("chkSchedule").IsToggled);
        }
    }
}
