/*
 * Checks the context actions on rows found by the Contacts page search. Call, text and e-mail go
 * to the device outbox, and a contact with several numbers first gets a selection popup. Detail
 * opens the basic editor. Removing a contact either marks it inactive and dirty or deletes it
 * outright, depending on whether it came from the server. Each test opens the page through a login
 * that includes a contacts database.
 */
using System.IO;
using System.Linq;
using ContactsPhone.DAL.Tables;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class ContactActionTests : ServerTestBase
    {
        readonly ContactsPage page;

        public ContactActionTests()
        {
            page = (ContactsPage)Open(LogInWithContactsDatabase(), "Contacts");
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
        }

        void Search(string phrase)
        {
            page.Type("txtPhrase", phrase);
            page.Click("Search");
        }

        /// <summary>The context action of a found contact's row, as a long press offers it.</summary>
        MenuItem Action(string title, string action)
        {
            var item = ((ContactsViewModel)page.BindingContext).ContactsList.SelectMany(g => g).Single(c => c.Title == title);
            return page.RowAction(item, action);
        }

        /// <summary>
        /// Sorted by the timestamped file names, so the entries come in sending order; before
        /// anything has been sent there is no folder and the result is empty.
        /// </summary>
        string[] Outbox() => Directory.Exists(Path.Combine(DataFolder, "outbox"))
            ? Directory.GetFiles(Path.Combine(DataFolder, "outbox")).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];

        [Fact]
        public void CallTextAndEmail_RecordedOnTheDevice_PopupForSeveralNumbers()
        {
            Search("bob");
            Ui.Activate(Action("Jones, Bob", "Call"));
            Ui.Activate(Action("Jones, Bob", "Text"));
            Ui.Activate(Action("Jones, Bob", "Email"));
            Ui.WaitUntil(() => Outbox().Length == 3);
            Assert.StartsWith("To: 5550201", Outbox()[0]);
            Assert.StartsWith("To: 5550201", Outbox()[1]);
            Assert.StartsWith("To: bob.jones@example.com", Outbox()[2]);

            Search("ann");
            Ui.Activate(Action("Smith, Ann", "Call"));
            // Ann has two numbers, so Call opens a popup. The test builds one popup row from the
            // item template, binds it to the second option and parents it to the popup so that its
            // Dial button can act.
            var popup = Assert.IsType<SelectOptionPopup>(HeadlessForms.VisiblePage);
            var row = ((ViewCell)popup.All().OfType<ListView>().Single().ItemTemplate.CreateContent()).View;
            row.BindingContext = ((SelectOptionPopupViewModel)popup.BindingContext).Options[1];
            row.Parent = popup;
            row.Click(Resources.Strings.Dial);
            Ui.WaitUntil(() => Outbox().Length == 4);
            // The outbox has 5550102 without the dashes the phone number is stored with, and the
            // popup closes back to the contacts page.
            Assert.StartsWith("To: 5550102", Outbox()[3]);
            Assert.Same(page, HeadlessForms.VisiblePage);
            // Calls and e-mails are logged as calendar events, and the text is not: call, text,
            // e-mail and call leave Call, Email, Call.
            Assert.Equal(new[] { "Call", "Email", "Call" }, App.GeneralDatabase.GetCalendarEvents().Select(e => e.MediumName));
        }

        [Fact]
        public void OpenShowsTheEditor_NoEmailNoPhoneMeansNoSuchActions()
        {
            Search("cid");
            // Cid has neither phone nor e-mail, so the row offers no Call or Email action at all.
            Assert.Null(Action("Smithers, Cid", "Call"));
            Assert.Null(Action("Smithers, Cid", "Email"));

            Ui.Activate(Action("Smithers, Cid", "Detail"));

            var editor = Assert.IsType<ContactEditorPage_Basics>(HeadlessForms.VisiblePage);
            Assert.Equal("Cid", editor.Named<Entry>("txtFirstName").Text);
        }

        [Fact]
        public void Remove_SyncedContactBecomesInactiveAndDirty_LocalContactIsDeleted()
        {
            var db = App.ContactsDatabase;
            var local = new ContactFull { FirstName = "Lou", LastName = "Local", IsActive = 1, IsDirty = 1 };
            db.SaveContactFull(local);
            db.SaveContactFull_Phone(new ContactFull_Phone { ParentId = local.LocalId, PhoneNumber = "1", IsActive = 1 });
            CalendarEvent bobs = null;
            // Saves Bob events until one has a LocalId at least as large as Lou's contact id. The
            // check further down then shows that removing Lou drops only the event owned by his
            // local id, and every Bob event, including any whose LocalId equals Lou's id, stays.
            while (bobs == null || bobs.LocalId < local.LocalId)
                App.GeneralDatabase.SaveCalendarEvent(bobs = new CalendarEvent { OwnerId = 1001, IsOwnerIdServerId = 1, Title = "Bob Jones", IsActive = 1 });
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = local.LocalId, Title = "Lou Local", IsActive = 1 });
            // Agrees only to the removal confirmation; any other alert is answered no.
            HeadlessForms.AnswerAlert = alert => alert.SetResult(alert.Message == Resources.Strings.ConfirmContactRemoval);

            Search("ann");
            var annId = db.GetContactFullByServerId(1000).LocalId;
            Ui.Activate(Action("Smith, Ann", "Remove"));
            Search("lou");
            Ui.Activate(Action("Local, Lou", "Remove"));

            Ui.WaitUntil(() => db.GetContactFull(local.LocalId) == null);
            Assert.Empty(db.GetContactFullPhonesByParent(local.LocalId, false));
            Assert.Equal(Enumerable.Repeat("Bob Jones", (int)bobs.LocalId), App.GeneralDatabase.GetCalendarEvents().Select(e => e.Title));
            var ann = db.GetContactFull(annId);
            // Ann came from the server, so she is marked inactive and dirty along with her phones
            // and addresses, and search no longer finds her; Lou, who is only local, is deleted
            // with his phones.
            Assert.Equal((0, 1), (ann.IsActive, ann.IsDirty));
            Assert.All(db.GetContactFullPhonesByParent(ann.LocalId, false).Select(p => (p.IsActive, p.IsDirty)).Concat(db.GetContactFullAddressesByParent(ann.LocalId, false).Select(a => (a.IsActive, a.IsDirty))),
                state => Assert.Equal((0, 1), state));
            Assert.Empty(db.GetContactsContaining("ann"));
        }
    }
}
