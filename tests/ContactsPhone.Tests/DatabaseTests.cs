/*
 * Unit tests for the two local SQLite-backed stores, with no server involved. GeneralDatabase
 * holds numbered settings slots with defaults, calendar events, codelists and users. The contacts
 * database holds contacts with their address, phone and search-term rows, and answers the simple,
 * advanced and location searches the pages rely on.
 */
using System;
using System.Linq;
using ContactsPhone.DAL.Tables;
using Plugin.SimpleLogger.Abstractions;
using Xunit;

namespace ContactsPhone.Tests
{
    public class GeneralDatabaseTests : AppTestBase
    {
        [Fact]
        public void Settings_DefaultWhenMissing_StoredValuesWhenSet()
        {
            var db = App.GeneralDatabase;
            // These are the defaults returned when no slot is stored, including a null last sync
            // date.
            Assert.Equal(("https://sales.crmvendor.example/live", true, true, 15.0, 12.0, LogLevel.Information, (DateTime?)null),
                (db.GetServerUrl(), db.GetCheckConnection(), db.GetAutoSync(), db.GetNearContactThreshold(), db.GetContactSyncInterval(), db.LoggingLevel, db.LastContactSyncDate));

            // Slot mapping as the assertions show: 1 is the server URL, 6 the connection check, 7
            // auto sync, 9 the near-contact threshold and 10 the sync interval in hours.
            db.SaveSettings(new Settings { LocalId = 1, Value = "http://127.0.0.1:5000" });
            db.SaveSettings(new Settings { LocalId = 6, Value = "False" });
            // "TRUE" reads back as true, so boolean slots are parsed without regard to case.
            db.SaveSettings(new Settings { LocalId = 7, Value = "TRUE" });
            db.SaveSettings(new Settings { LocalId = 9, Value = "25.5" });
            db.SaveSettings(new Settings { LocalId = 10, Value = "48" });
            db.LoggingLevel = LogLevel.Error;
            db.LastContactSyncDate = new DateTime(2026, 3, 9, 14, 5, 7);

            Assert.Equal(("http://127.0.0.1:5000", false, true, 25.5, 48.0, LogLevel.Error, (DateTime?)new DateTime(2026, 3, 9, 14, 5, 7)),
                (db.GetServerUrl(), db.GetCheckConnection(), db.GetAutoSync(), db.GetNearContactThreshold(), db.GetContactSyncInterval(), db.LoggingLevel, db.LastContactSyncDate));
            // Setting the date to null clears it again.
            db.LastContactSyncDate = null;
            Assert.Null(db.LastContactSyncDate);
        }

        /// <summary>
        /// Removal depends on sync state. An event with no server id is deleted, and neither its
        /// child nor it remains. An event with a server id is kept inactive so the removal can be
        /// sent. An event never stored is saved inactive.
        /// </summary>
        [Fact]
        public void RequestCalendarEventRemoval_DeletesLocal_DeactivatesSynced_StoresServerOnly()
        {
            var db = App.GeneralDatabase;
            var local = new CalendarEvent { Title = "local", IsActive = 1 };
            db.SaveCalendarEvent(local);
            db.SaveCalendarEvent(new CalendarEvent { Title = "local child", IsActive = 1, ParentId = local.LocalId });
            var synced = new CalendarEvent { Title = "synced", IsActive = 1, ServerId = 70 };
            db.SaveCalendarEvent(synced);
            db.SaveCalendarEvent(new CalendarEvent { Title = "synced child", IsActive = 1, ParentId = synced.LocalId });

            db.RequestCalendarEventRemoval(local);
            db.RequestCalendarEventRemoval(synced);
            db.RequestCalendarEventRemoval(new CalendarEvent { Title = "server only", IsActive = 1, ServerId = 80 });

            Assert.Equal(new[] { ("synced", 0, (long?)70), ("server only", 0, (long?)80) },
                db.GetCalendarEvents().Select(e => (e.Title, e.IsActive, e.ServerId)));
        }

        [Fact]
        public void CodelistAndUserLookups()
        {
            var db = App.GeneralDatabase;
            db.SaveCodelist(new Codelist { CodelistId = "SearchTerms", ServerId = 11, Title = "North", CategoryName = "Region" });
            db.SaveCodelist(new Codelist { CodelistId = "SearchTerms", ServerId = 21, Title = "Web", CategoryName = "Referral Type" });
            db.SaveCodelist(new Codelist { CodelistId = "Phone", ServerId = 31, Title = "Cell" });
            db.SaveUser(new User { LocalId = 7, ServerId = 7, UserName = "anna" });
            db.SaveUser(new User { LocalId = 17, ServerId = 17, UserName = "bob" });

            // Codelist names and categories match without regard to case.
            Assert.Equal(new[] { "North", "Web" }, db.GetCodelistByName("searchterms").Select(c => c.Title));
            Assert.Equal(new[] { "Web" }, db.GetCodelistByNameAndCategory("SearchTerms", "referral type").Select(c => c.Title));
            // A missing id gives an empty name, while a missing title gives a null id. Title
            // lookup ignores case ("CELL" finds id 31).
            Assert.Equal(("Cell", ""), (db.GetCodelistItemNameById("Phone", 31), db.GetCodelistItemNameById("Phone", 99)));
            Assert.Equal((31L, (long?)null), (db.GetCodelistItemIdByTitle("Phone", "CELL"), db.GetCodelistItemIdByTitle("Phone", "Fax")));
            Assert.Equal(("bob", ""), (db.GetUserNameByServerId(17), db.GetUserNameByServerId(5)));
            // The id list tolerates spaces and skips the non-numeric entry, returning names in id
            // order.
            Assert.Equal(new[] { "anna", "bob" }, db.GetUserNamesByServerIds("7, x,17"));
        }
    }

    /// <summary>
    /// Each instance writes a fresh contacts database file before opening it, so tests do not share
    /// rows.
    /// </summary>
    public class ContactsDatabaseTests : AppTestBase
    {
        DAL.CrmContactsDatabase db;
        /// <summary>
        /// Term server ids used in the contacts' search-term rows: 11 for a region and 21 for a
        /// referral.
        /// </summary>
        long north = 11, web = 21;

        public ContactsDatabaseTests()
        {
            CreateContactsDatabaseFile();
            db = App.ContactsDatabase;
        }

        /// <summary>
        /// An address row is added only when a city is given. Each term becomes an active
        /// search-term row carrying that server id.
        /// </summary>
        long AddContact(string first, string last, long? account = null, string owners = "", string city = null, string state = null, float? lat = null, float? lon = null, params long[] terms)
        {
            var contact = new ContactFull { FirstName = first, LastName = last, AccountLocalId = account, OwnersIds = owners, IsActive = 1 };
            db.SaveContactFull(contact);
            if (city != null)
                db.SaveContactFull_Address(new ContactFull_Address { ParentId = contact.LocalId, City = city, State = state, Latitude = lat, Longitude = lon, IsActive = 1 });
            foreach (var term in terms)
                db.SaveContactFull_SearchTerm(new ContactFull_SearchTerm { ParentId = contact.LocalId, ServerId = term, IsActive = 1 });
            return contact.LocalId;
        }

        [Fact]
        public void SaveObjectSql_InsertsThenUpdatesTheRow()
        {
            var contact = new ContactFull { FirstName = "Ann", LastName = "Smith", IsActive = 1, IsDirty = 1 };
            db.SaveContactFull(contact);
            var stored = db.GetContactFull(contact.LocalId);
            Assert.Equal(("Ann", 1, 1, (long?)null), (stored.FirstName, stored.IsActive, stored.IsDirty, stored.ServerId));

            stored.FirstName = "Anna";
            stored.ServerId = 500;
            stored.IsDirty = 0;
            db.SaveContactFull(stored);

            var updated = db.GetContactFull(contact.LocalId);
            Assert.Equal(("Anna", 0, (long?)500), (updated.FirstName, updated.IsDirty, updated.ServerId));
            Assert.Single(db.GetObjects<ContactFull>());
        }

        [Fact]
        public void Searches_Simple_Advanced_WithLocation()
        {
            var ann = AddContact("Ann", "Smith", account: 3, owners: "7,17", city: "Springfield", state: "IL", lat: 39.8f, lon: -89.6f, terms: new[] { north, web });
            var bob = AddContact("Bob", "Jones", owners: "17", city: "Shelbyville", state: "KY", terms: new[] { north });
            var cid = AddContact("Cid", "Smithers");
            var gone = AddContact("Dan", "Smith");
            var inactive = db.GetContactFull(gone);
            inactive.IsActive = 0;
            // The inactive contact is stored but must not appear in any search below.
            db.SaveContactFull(inactive);

            Assert.Equal(new[] { ann, cid }, db.GetContactsContaining("SMITH").Select(c => c.LocalId));
            // Two letters are enough at database level. The one-letter limit is enforced by the
            // page.
            Assert.Equal(new[] { bob }, db.GetContactsContaining("bo").Select(c => c.LocalId));

            // Empty strings and 0 mean "no filter" for that field.
            long[] Advanced(string first = "", string last = "", string city = "", long account = 0, long region = 0, long referral = 0, string state = "", long owner = 0) =>
                db.GetContactsAdvanced(first, last, city, account, region, referral, state, owner).Select(c => c.LocalId).ToArray();
            Assert.Equal(new[] { ann }, Advanced(first: "an"));
            Assert.Equal(new[] { ann, cid }, Advanced(last: "smith"));
            Assert.Equal(new[] { bob }, Advanced(city: "shel"));
            Assert.Equal(new[] { ann }, Advanced(account: 3));
            Assert.Equal(new[] { bob, ann }, Advanced(region: north));
            Assert.Equal(new[] { ann }, Advanced(referral: web));
            Assert.Equal(new[] { bob }, Advanced(state: "KY"));
            // Owner ids match as whole list entries. Owner 7 finds only the list "7,17", while 17
            // finds both "7,17" and "17".
            Assert.Equal(new[] { ann }, Advanced(owner: 7));
            Assert.Equal(new[] { bob, ann }, Advanced(owner: 17));
            Assert.Equal(new[] { ann }, Advanced(last: "smi", city: "spring", region: north, owner: 17));
            // Filters combine with AND, so two criteria that match different contacts return
            // nothing.
            Assert.Empty(Advanced(first: "bob", state: "IL"));

            var located = Assert.Single(db.GetContactsWithLocation());
            // Only the contact with coordinates is returned, and its phone count is 0 because no
            // phones were added.
            Assert.Equal((ann, 39.8f, -89.6f, 0), (located.LocalId, located.Latitude.Value, located.Longitude.Value, located.PhonesCnt));
        }
    }
}
