/*
 * Runs the ApiConnector singleton against the test server that ServerTestBase provides, checking
 * codelists, users, contact and account sync, the contacts database download, calendar events and
 * the log upload. The seed data is known only through the assertions: three contacts, two
 * accounts, users anna, bob and carl, and search term 12 named "South" in the category "Region".
 * Login returns an empty string on success and a "Login failed: " message otherwise. One test
 * points the connector at a second, minimal server that returns failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ContactsPhone.Connector;
using ContactsPhone.DAL;
using ContactsPhone.DTO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ContactsPhone.Tests
{
    public class ApiTests : ServerTestBase
    {
        /// <summary>
        /// The connector is one shared instance, so every test's constructor must point it at this
        /// class's server and log in again; otherwise the hostname or ticket left by an earlier
        /// test, such as the failing server below, would still be in use.
        /// </summary>
        readonly ApiConnector api = ApiConnector.Instance;

        public ApiTests()
        {
            api.SetApiServerHostname(Url);
            Assert.Equal("", api.Login("anna", "anna-pass").Result);
        }

        [Fact]
        public void CodelistsUsersAndAdminRight()
        {
            Assert.Contains(api.GetCodelists().Result, c => c.Identifier == "SearchTerms" && c.Content.Any(i => i.CategoryName == "Referral Type"));
            Assert.Equal(new[] { "anna", "bob", "carl" }, api.GetUsers().Result.Select(u => u.UserName));

            // carl's login succeeds, yet the user list comes back null for him, while anna's gives
            // all three names.
            Assert.Equal("", api.Login("carl", "carl-pass").Result);
            Assert.Null(api.GetUsers().Result);
        }

        [Fact]
        public void SetContactFull_GivesIds_AndChangesSinceADate()
        {
            // One second back, so anything saved during the test counts as changed since this
            // moment while no seeded contact does: the first query is empty, and null asks for all
            // three.
            var before = DateTime.Now.AddSeconds(-1);
            Assert.Empty(api.GetContactsFull(before).Result.data);
            Assert.Equal(3, api.GetContactsFull(null).Result.data.Count);

            var phones = new List<PersonPhone> { new PersonPhone { PhoneNumber = "555-0999", PhoneType = "Cell", DeviceLocalId = 4, IsActive = true } };
            var addresses = new List<PersonAddress> { new PersonAddress { City = "Dayton", State = "OH", DeviceLocalId = 9, IsActive = true } };
            // Only the term id is sent; the check further down expects the server to return it
            // resolved to the name "South" and the category "Region".
            var terms = new PersonSearchTermsServer { Terms = { new PersonSearchTermServer { Id = 12, IsActive = true } } };
            var saved = api.SetContactFull(new Person { FirstName = "Dee", LastName = "Dawson", IsActive = true, Owners = { 1 } }, addresses, phones, terms).Result;

            Assert.True(saved.success);
            Assert.True(saved.data.Person.Id > 0);
            // The device's local ids, 4 for the phone and 9 for the address, come back paired with
            // new server ids, which lets the phone match saved rows to its own.
            Assert.Equal((4L, true), (saved.data.Phones.Single().DeviceLocalId.Value, saved.data.Phones.Single().Id > 0));
            Assert.Equal((9L, true), (saved.data.Addresses.Single().DeviceLocalId.Value, saved.data.Addresses.Single().Id > 0));
            var changed = api.GetContactsFull(before).Result.data.Single();
            Assert.Equal(("Dawson", "South", "Region"), (changed.Person.LastName, changed.SearchTerms.Single().TermName, changed.SearchTerms.Single().CategoryName));

            // Saving a contact leaves the accounts alone: two in total, none changed since the
            // start of the test.
            Assert.Equal(2, api.GetAccountsFull(null).Result.data.Count);
            Assert.Empty(api.GetAccountsFull(before).Result.data);
        }

        [Fact]
        public void ContactsDatabaseFile_OpensAsCrmContactsDatabase()
        {
            // Downloads to the file name the app's contacts database uses, so App.ContactsDatabase
            // then opens the server's data: Ann Smith with account Acme, her two phones and her
            // two search terms.
            Assert.True(api.DownloadContactsDatabase(CrmContactsDatabase.GetFullDatabaseFileName()).Result);
            Assert.False(string.IsNullOrEmpty(api.GetDatabaseDate().Result.data.DatabaseDate));

            var db = App.ContactsDatabase;
            var ann = db.GetContactsContaining("smith").First();
            Assert.Equal(("Ann", "Acme"), (ann.FirstName, db.GetAccountFull(ann.AccountLocalId.Value).Name));
            Assert.Equal(new[] { "555-0101", "555-0102" }, db.GetContactFullPhonesByParent(ann.LocalId).Select(p => p.PhoneNumber));
            Assert.Equal(new[] { "North", "Web" }, db.GetContactFullSearchTermsByParent(ann.LocalId).Select(t => t.TermName));
        }

        [Fact]
        public void ServerFailures_LoginRefusedWithAnotherCode_DatabaseErrorStatusSavesNothing()
        {
            // A second server on a free port: its login answers failure when the request body
            // contains "down" and otherwise success with ticket t1. The database request for that
            // ticket answers status 500.
            var port = Ui.FreePort();
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var failing = builder.Build();
            failing.MapPost("/Mobile/EmptyKey/Login", async (HttpRequest request) => (await new StreamReader(request.Body).ReadToEndAsync()).Contains("down")
                ? "{\"success\":false,\"resultCode\":500,\"msg\":\"Database offline\"}"
                : "{\"success\":true,\"resultCode\":200,\"data\":{\"Ticket\":\"t1\",\"UserId\":1}}");
            failing.MapGet("/Mobile/t1/GetContactsDatabase", () => Results.StatusCode(500));
            failing.StartAsync().Wait();
            api.SetApiServerHostname($"http://127.0.0.1:{port}");

            Assert.Equal("Login failed: Database offline", api.Login("down", "x").Result);
            Assert.Equal("", api.Login("anna", "x").Result);
            // A file already sitting at the target path must survive a failed download: the 500
            // status makes the call return false, and the content "kept" stays unchanged.
            var file = Path.Combine(DataFolder, "CRM_Contacts.db3");
            File.WriteAllText(file, "kept");
            Assert.False(api.DownloadContactsDatabase(file).Result);
            Assert.Equal("kept", File.ReadAllText(file));
            failing.StopAsync().Wait();
        }

        [Fact]
        public void EventsSetAndReadBack()
        {
            // The new schedule for owner 1001 joins the seeded 18th 14:30 schedule, and the
            // history becomes that owner's only history note.
            var schedule = new ScheduledEvent { OwnerId = 1001, UserId = 1, IsActive = true, MediumId = 2, MediumName = "Email", TypeId = 1, TypeName = "One Time", ScheduleDateTimeIso = "2026-12-20T09:00:00" };
            Assert.True(api.SetCalendarEvent(schedule, false).Result.success);
            var history = new HistoryEvent { OwnerId = 1001, UserId = 1, IsActive = true, TypeId = 1, TypeName = "Call", ContactDateTimeIso = "2026-12-10T11:00:00", Note = "Called" };
            Assert.True(api.SetCalendarEvent(history, false).Result.success);

            Assert.Equal(new[] { "2026-12-18T14:30:00", "2026-12-20T09:00:00" }, api.GetScheduledEvents(1001).Result.data.Select(e => e.ScheduleDateTimeIso));
            Assert.Equal(new[] { "Called" }, api.GetHistoryEvents(1001).Result.data.Select(e => e.Note));
            // For user 1 with no terms, schedules (15th, 20th) come before histories (1st, 10th).
            // With user 0 and term 12 the set changes: the 18th schedule appears, while the 15th
            // and the 1st drop out.
            var december = api.GetCalendarEvents(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), 1, new long[0], "", "").Result;
            Assert.Equal(new[] { "2026-12-15T10:00:00", "2026-12-20T09:00:00", "2026-12-01T09:15:00", "2026-12-10T11:00:00" }, december.Select(e => e.start));
            Assert.Equal(new[] { "2026-12-18T14:30:00", "2026-12-20T09:00:00", "2026-12-10T11:00:00" }, api.GetCalendarEvents(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), 0, new long[] { 12 }, "", "").Result.Select(e => e.start));
        }

        [Fact]
        public void SubmitLogFile_KeepsTheUpload()
        {
            var log = Path.Combine(DataFolder, "crm_mobile.log");
            File.WriteAllText(log, "line 1");
            var file = Path.Combine(DataFolder, "Logs_1.zip");
            new Classes.ZipManager().CreateZipFile(file, log);

            // The call is not awaited, so the test polls the uploads folder until the file
            // appears, then compares it byte for byte and opens its single zip entry.
            api.SubmitLogFile(file);

            var uploaded = Path.Combine(DataFolder, "uploads", "Logs_1.zip");
            Ui.WaitUntil(() => File.Exists(uploaded));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(uploaded));
            using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(uploaded)))
                Assert.Equal("line 1", new StreamReader(zip.Entries.Single().Open()).ReadToEnd());
        }
    }
}
