/*
 * Exercises the device contacts plugin through CrossJmContacts.Current. It covers inserting,
 * reading, updating and deleting contacts with their phones, emails, websites and addresses, plus
 * groups, group membership, device accounts and a text export of the plugin's tables. Most tests
 * insert contacts through InsertAndRead, which reads each new contact back so its plugin-assigned
 * RawContactId can be used in later calls. Unknown ids passed to update, delete and group calls
 * throw EContactsException.
 */
using System.Linq;
using System.Threading.Tasks;
using Plugin.JmContacts;
using Plugin.JmContacts.Abstractions;
using Plugin.JmContacts.DTOs;
using Xunit;

namespace ContactsPhone.Tests
{
    public class PluginTests : TestData
    {
        readonly IJmContacts contacts = CrossJmContacts.Current;

        /// <summary>
        /// Builds an unsaved contact (null id) with two phones, one email, one website and one
        /// postal address, so every kind of detail row is written and read back.
        /// </summary>
        Contact NewContact(string firstName, string surname)
        {
            var contact = new Contact(null, "me@example.com", "com.google")
            {
                FirstName = firstName, Surname = surname, Prefix = "Dr", Company = "Acme", Position = "Buyer", Nickname = "Nick"
            };
            contact.Phones.Add(new Phone(null, "555-0101", PhoneType.Mobile));
            contact.Phones.Add(new Phone(null, "555-0102", PhoneType.Fax));
            contact.Emails.Add(new Email(null, "ann@example.com", EmailType.Work));
            contact.Websites.Add(new Website(null, "https://ann.example.com"));
            contact.Addresses.Add(new PostalAddress(null, "1 Main St", "Springfield", "12345", "US", AddressType.Home));
            return contact;
        }

        /// <summary>
        /// Finds the inserted contact by first name, so the names used within one test must differ;
        /// Single throws otherwise.
        /// </summary>
        async Task<Contact> InsertAndRead(string firstName, string surname)
        {
            contacts.InsertContact(NewContact(firstName, surname));
            return (await contacts.GetContacts()).Single(c => c.FirstName == firstName);
        }

        [Fact]
        public async Task InsertContact_ThenGetContacts_ReturnsAllItsData()
        {
            var ann = await InsertAndRead("Ann", "Smith");
            await InsertAndRead("Bob", "Jones");

            // Exactly two contacts, so the store holds only the contacts inserted in this test.
            Assert.Equal(2, (await contacts.GetContacts()).Count);
            // Passing a raw contact id limits the result to that contact.
            var read = (await contacts.GetContacts(ann.RawContactId)).Single();
            Assert.Equal(("Ann", "Smith", "Dr", "Acme", "Buyer", "Nick"), (read.FirstName, read.Surname, read.Prefix, read.Company, read.Position, read.Nickname));
            Assert.Equal(("me@example.com", "com.google"), (read.AccountName, read.AccountType));
            // Phones come back in insertion order, each with its type.
            Assert.Equal(new[] { ("555-0101", PhoneType.Mobile), ("555-0102", PhoneType.Fax) }, read.Phones.Select(p => (p.Number.Value, p.PhoneType.Value)));
            Assert.Equal(EmailType.Work, read.Emails.Single().EmailType.Value);
            Assert.Equal("https://ann.example.com", read.Websites.Single().Url.Value);
            var address = read.Addresses.Single();
            Assert.Equal(("1 Main St", "Springfield", "12345", "US", AddressType.Home), (address.Street.Value, address.City.Value, address.Postcode.Value, address.Country.Value, address.AddressType.Value));

            // With false as the second argument, the contact comes back without its name or detail
            // rows.
            var bare = (await contacts.GetContacts(ann.RawContactId, false)).Single();
            Assert.Null(bare.FirstName);
            Assert.Empty(bare.Phones);
        }

        [Fact]
        public async Task UpdateContact_AddsChangesAndRemovesItsRows()
        {
            var ann = await InsertAndRead("Ann", "Smith");
            ann.FirstName = "Anna";
            ann.Company = "Globex";
            // Edits one phone in place, drops the other and adds a new one; the read below lists
            // the edited number first and the added one second.
            ann.Phones[0].Number.Value = "555-0199";
            ann.Phones.RemoveAt(1);
            ann.Phones.Add(new Phone(null, "555-0300", PhoneType.Home));
            ann.Emails.Clear();
            ann.Emails.Add(new Email(null, "anna@example.com", EmailType.Home));
            ann.Websites[0].Url.Value = "https://anna.example.com";
            ann.Addresses[0].City.Value = "Shelbyville";
            ann.Addresses.Add(new PostalAddress(null, "2 Side St", "Ogdenville", "54321", "US", AddressType.Work));

            contacts.UpdateContact(ann);
            // An id the plugin never assigned is refused.
            Assert.Throws<EContactsException>(() => contacts.UpdateContact(new Contact("999", "me@example.com", "com.google")));

            var read = (await contacts.GetContacts(ann.RawContactId)).Single();
            // Fields left untouched, such as surname and position, keep their stored values.
            Assert.Equal(("Anna", "Smith", "Globex", "Buyer"), (read.FirstName, read.Surname, read.Company, read.Position));
            Assert.Equal(new[] { "555-0199", "555-0300" }, read.Phones.Select(p => p.Number.Value));
            Assert.Equal(("anna@example.com", EmailType.Home), (read.Emails.Single().EmailAddress.Value, read.Emails.Single().EmailType.Value));
            Assert.Equal("https://anna.example.com", read.Websites.Single().Url.Value);
            Assert.Equal(new[] { ("1 Main St", "Shelbyville"), ("2 Side St", "Ogdenville") }, read.Addresses.Select(a => (a.Street.Value, a.City.Value)));
        }

        [Fact]
        public async Task DeleteContact_RemovesTheContactAndItsDataRows()
        {
            var ann = await InsertAndRead("Ann", "Smith");
            var bob = await InsertAndRead("Bob", "Jones");

            contacts.DeleteContact(ann.RawContactId);
            // A second delete of the same id throws, so the first delete removed the contact.
            Assert.Throws<EContactsException>(() => contacts.DeleteContact(ann.RawContactId));

            Assert.Equal(new[] { bob.RawContactId }, (await contacts.GetContacts()).Select(c => c.RawContactId));
            // The dump no longer holds the first name, so the contact's rows are gone from the
            // exported tables.
            Assert.DoesNotContain("Ann", await contacts.Export());
        }

        [Fact]
        public async Task Groups_CreateRefusesDuplicateTitle_UpdateAndDelete()
        {
            // CreateGroup returns the new group's id, which is compared below through ToString
            // against the GroupId string.
            var work = await contacts.CreateGroup("Work", "me@example.com", "com.google");
            await contacts.CreateGroup("Friends", "me@example.com", "com.google");

            // Group titles are compared without regard to case: "work" clashes with "Work".
            await Assert.ThrowsAsync<EContactsException>(() => contacts.CreateGroup("work", "me@example.com", "com.google"));

            var group = (await contacts.GetGroups()).Single(g => g.GroupId == work.ToString());
            Assert.Equal(("Work", "me@example.com", "com.google", false), (group.Title, group.AccountName, group.AccountType, group.IsFavoritesGroup));
            group.Title = "Customers";
            contacts.UpdateGroup(group);
            Assert.Throws<EContactsException>(() => contacts.UpdateGroup(new Group("999", "me@example.com", false, false, "Other", "com.google")));
            // After the rename, only the retitled group and the untouched group are listed.
            Assert.Equal(new[] { "Customers", "Friends" }, (await contacts.GetGroups()).Select(g => g.Title));

            contacts.DeleteGroup(group.GroupId);
            Assert.Equal(new[] { "Friends" }, (await contacts.GetGroups()).Select(g => g.Title));
        }

        [Fact]
        public async Task AddAndRemoveContactFromGroup_ChangeGetContactsByGroup()
        {
            var ann = await InsertAndRead("Ann", "Smith");
            await InsertAndRead("Bob", "Jones");
            // The membership calls take the group id as a string.
            var group = (await contacts.CreateGroup("Work", "me@example.com", "com.google")).ToString();

            contacts.AddContactToGroup(ann.RawContactId, group);
            // An unknown contact id and an unknown group id are both refused.
            Assert.Throws<EContactsException>(() => contacts.AddContactToGroup("999", group));
            Assert.Throws<EContactsException>(() => contacts.AddContactToGroup(ann.RawContactId, "999"));
            // A null contact id together with a group id lists only that group's members.
            Assert.Equal(new[] { "Ann" }, (await contacts.GetContacts(null, true, group)).Select(c => c.FirstName));

            Assert.Throws<EContactsException>(() => contacts.RemoveContactFromGroup(ann.RawContactId, "999"));
            contacts.RemoveContactFromGroup(ann.RawContactId, group);
            Assert.Empty(await contacts.GetContacts(null, true, group));
        }

        [Fact]
        public void GetAccounts_ListsTheDeviceAccounts()
        {
            // The accounts are read from the DEVICE_ACCOUNTS variable: entries are split on ';',
            // each into a name and a type split on ':', and returned in the listed order.
            System.Environment.SetEnvironmentVariable("DEVICE_ACCOUNTS", "me@example.com:com.google;Phone:local");

            Assert.Equal(new[] { ("me@example.com", "com.google"), ("Phone", "local") }, contacts.GetAccounts().Select(a => (a.Name, a.Type)));
        }

        [Fact]
        public async Task Export_DumpsTheFourTables()
        {
            await InsertAndRead("Ann", "Smith");
            await contacts.CreateGroup("Work", "me@example.com", "com.google");

            var dump = await contacts.Export();

            // Keeps only lines that are exactly a table name and expects the four in this order;
            // TrimEnd drops a carriage return in case lines end in CRLF.
            Assert.Equal(new[] { "RawContacts", "Contacts", "Data", "Groups" }, dump.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l is "RawContacts" or "Contacts" or "Data" or "Groups"));
            // Each table's header is a tab-separated list of column names.
            Assert.Contains("_id\tcontact_id\taccount_name\taccount_type\tdeleted", dump);
            // A data row holds the phone mimetype, the number and its type value, which is 2 for
            // the Mobile phone inserted above.
            Assert.Contains("vnd.android.cursor.item/phone_v2\t555-0101\t2", dump);
            Assert.Contains("Work", dump);
        }
    }
}
