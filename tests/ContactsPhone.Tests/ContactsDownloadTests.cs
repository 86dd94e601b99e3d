/*
 * Tests downloading accounts and contacts from the test server. The first pull loads the full data
 * set and records a sync date. After the server data is changed and touched, a later pull brings
 * only those changes: renamed, deactivated and new contacts, phones, addresses, search terms and
 * accounts. Automatic sync starts the same download once the sync interval has passed since the
 * last sync date.
 */
using System;
using System.Linq;
using ContactsPhone.DTO;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace ContactsPhone.Tests
{
    public class ContactsDownloadTests : ServerTestBase
    {
        /// <summary>
        /// Clears old alerts first, so the wait sees only the completion alert raised by this pull.
        /// </summary>
        void PullDownContacts(RootPage root)
        {
            HeadlessForms.Alerts.Clear();
            OpenSettingsTab<SettingsPage_Sync>(root, "pageSync").Click("Pull Down Contacts");
            Ui.WaitUntil(() => HeadlessForms.Alerts.Any(a => a.Message == Resources.Strings.AccountsAndContactsUpdated));
        }

        /// <summary>
        /// An empty phrase matches every locally stored active contact, printed as "First Last".
        /// </summary>
        string[] LocalContacts() => App.ContactsDatabase.GetContactsContaining("").Select(c => c.FirstName + " " + c.LastName).ToArray();

        /// <summary>
        /// Edits the server's data in place. Every changed object is then touched so the server
        /// reports it as changed since the last sync.
        /// </summary>
        void ChangeOnServer()
        {
            var data = Server.Data;
            var ann = data.Contacts.Single(c => c.Person.Id == 1000);
            ann.Person.LastName = "Smith-Jones";
            // Deactivating the second phone, the second search term and the third contact should
            // remove them locally, as the assertions after the second pull show.
            ann.Phones[1].IsActive = false;
            ann.Addresses[0].City = "Chicago";
            ann.SearchTerms[1].IsActive = false;
            var cid = data.Contacts.Single(c => c.Person.Id == 1002);
            cid.Person.IsActive = false;
            // The new contact refers to account 102, which is only added further down. The pull
            // must therefore link it to an account that arrives in the same download.
            var dee = new PersonWithPhonesAddressesMobile
            {
                Person = new Person { Id = 1003, FirstName = "Dee", LastName = "Dawson", IsActive = true, AccountId = 102 },
                Phones = new System.Collections.Generic.List<PersonPhone> { new PersonPhone { Id = 5010, PhoneNumber = "555-0301", PhoneType = "Cell", IsActive = true } },
                Addresses = new System.Collections.Generic.List<PersonAddress> { new PersonAddress { Id = 6010, City = "Dayton", State = "OH", IsActive = true } },
                SearchTerms = new System.Collections.Generic.List<PersonSearchTermMobile> { new PersonSearchTermMobile { Id = 12, TermName = "South", CategoryName = "Region", IsActive = true } }
            };
            data.Contacts.Add(dee);
            data.Accounts[0].Name = "Acme Ltd";
            data.Accounts[1].IsActive = false;
            var initech = new Organization { Id = 102, Name = "Initech", IsActive = true };
            data.Accounts.Add(initech);
            foreach (var item in new object[] { ann, cid, dee, data.Accounts[0], data.Accounts[1], initech })
                Server.Touch(item);
        }

        [Fact]
        public void PullDownContacts_FirstTheWholeFile_LaterOnlyTheChanges()
        {
            var root = (RootPage)LogIn().MainPage;

            PullDownContacts(root);

            Assert.True(App.ContactsDatabaseReady);
            Assert.Equal(new[] { "Bob Jones", "Ann Smith", "Cid Smithers" }, LocalContacts());
            var firstSync = App.GeneralDatabase.LastContactSyncDate;
            Assert.NotNull(firstSync);

            ChangeOnServer();
            var bob = Server.Data.Contacts.Single(c => c.Person.Id == 1001);
            // The handler fires on every progress message but acts only on the one for contact 1
            // of 3. At that point it renames a contact on the server and then waits just over a
            // second while the pull is still running.
            Connector.GenericDataSynchronizer.SynchronizationProgress changeWhileProcessing = (percentage, message) =>
            {
                if (message != string.Format(Resources.Strings.ProcessingContact, 1, 3))
                    return;
                bob.Person.FirstName = "Robert";
                Server.Touch(bob);
                System.Threading.Thread.Sleep(1100);
            };
            Connector.SlowDataSynchronizer.Instance.OnSynchronizationProgress += changeWhileProcessing;
            PullDownContacts(root);
            // The handler is removed so the third pull runs without interference.
            Connector.SlowDataSynchronizer.Instance.OnSynchronizationProgress -= changeWhileProcessing;

            var db = App.ContactsDatabase;
            // The deactivated contact is gone, the new one is present and the renamed surname is
            // applied. The mid-pull rename has not been applied yet.
            Assert.Equal(new[] { "Dee Dawson", "Bob Jones", "Ann Smith-Jones" }, LocalContacts());
            var ann = db.GetContactFullByServerId(1000);
            Assert.Equal(new[] { "555-0101" }, db.GetContactFullPhonesByParent(ann.LocalId).Select(p => p.PhoneNumber));
            Assert.Equal(new[] { "Chicago" }, db.GetContactFullAddressesByParent(ann.LocalId).Select(a => a.City));
            Assert.Equal(new[] { "North" }, db.GetContactFullSearchTermsByParent(ann.LocalId).Select(t => t.TermName));
            // Deactivated accounts are dropped, renamed ones are updated and the new account is
            // added.
            Assert.Equal(new[] { "Acme Ltd", "Initech" }, db.GetAccountsFull().Select(a => a.Name));
            var dee = db.GetContactFullByServerId(1003);
            Assert.Equal("Initech", db.GetAccountFull(dee.AccountLocalId.Value).Name);
            Assert.Equal(new[] { "Dayton" }, db.GetContactFullAddressesByParent(dee.LocalId).Select(a => a.City));
            // The sync date only moves forward, or stays the same.
            Assert.True(App.GeneralDatabase.LastContactSyncDate >= firstSync);
            PullDownContacts(root);
            // The change made during the second pull is picked up by the next pull, so the
            // recorded sync date did not skip past it.
            Assert.Contains("Robert Jones", LocalContacts());
        }

        [Fact]
        public void AutoSync_AfterTheInterval_DownloadsTheChanges()
        {
            var root = (RootPage)LogIn().MainPage;
            PullDownContacts(root);
            // The default sync interval is 12 hours (see GeneralDatabaseTests), so a last sync 13
            // hours ago makes the check start a download.
            App.GeneralDatabase.LastContactSyncDate = DateTime.Now.AddHours(-13);
            ChangeOnServer();
            HeadlessForms.Alerts.Clear();

            Connector.SlowDataSynchronizer.Instance.CheckContactAutoSync();

            Ui.WaitUntil(() => HeadlessForms.Alerts.Any(a => a.Message == Resources.Strings.AccountsAndContactsUpdated));
            Assert.Contains("Dee Dawson", LocalContacts());
            // A successful automatic sync records a fresh sync date, so the date is now within the
            // last hour.
            Assert.True(App.GeneralDatabase.LastContactSyncDate > DateTime.Now.AddHours(-1));
        }
    }
}
