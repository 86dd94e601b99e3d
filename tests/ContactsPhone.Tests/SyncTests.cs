/*
 * Tests the Sync tab of Settings: pushing unsaved local contacts and calendar events to the
 * server, uploading contacts picked from the device, and listing sync log rows. The push tests set
 * up dirty rows in the contacts and general databases, click Push Unsaved Work, and wait until the
 * view model's pending counts drop or an expected log line appears. Contacts are pushed before
 * events, so an event owned by a contact's local id is sent with the server id that contact gets
 * in the same push.
 */
using System;
using System.Linq;
using ContactsPhone.Connector;
using ContactsPhone.DAL.Tables;
using ContactsPhone.ViewModel;
using Plugin.JmContacts;
using Plugin.JmContacts.DTOs;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;
using CalendarEvent = ContactsPhone.DAL.Tables.CalendarEvent;

namespace ContactsPhone.Tests
{
    public class SyncTests : ServerTestBase
    {
        /// <summary>
        /// Opens Settings and turns to the Sync tab.
        /// </summary>
        static SettingsPage_Sync OpenSyncTab(RootPage root) => OpenSettingsTab<SettingsPage_Sync>(root, "pageSync");

        [Fact]
        public void PushUnsavedWork_ContactsFirstWithTheirIds_ThenEvents_LogsEachStep()
        {
            var root = LogInWithContactsDatabase();
            // Slot 7 at "False", as in the event tests, keeps saved rows local until the push.
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
            var db = App.ContactsDatabase;
            // A new local contact with no server id, marked dirty; its phone and address are dirty
            // child rows linked through ParentId.
            var eve = new ContactFull { FirstName = "Eve", LastName = "Evans", IsActive = 1, IsDirty = 1, OwnersIds = "1" };
            db.SaveContactFull(eve);
            var phone = new ContactFull_Phone { ParentId = eve.LocalId, PhoneNumber = "555-0404", PhoneType = "Cell", IsActive = 1, IsDirty = 1 };
            db.SaveContactFull_Phone(phone);
            var address = new ContactFull_Address { ParentId = eve.LocalId, City = "Dayton", State = "OH", AddressType = "Billing", IsActive = 1, IsDirty = 1 };
            db.SaveContactFull_Address(address);
            var bob = db.GetContactFullByServerId(1001);
            // Marking the seeded contact inactive and dirty makes the push deactivate it on the
            // server.
            bob.IsActive = 0;
            bob.IsDirty = 1;
            db.SaveContactFull(bob);
            // This event is owned by the new contact's local id (IsOwnerIdServerId 0), so it can
            // only be sent once that contact has a server id.
            var eveEvent = new CalendarEvent { OwnerId = eve.LocalId, IsOwnerIdServerId = 0, IsSchedule = true, MediumId = 1, MediumName = "Call", StartDate = DateTime.Today.AddHours(9), UserId = 1, ScheduleReoccurrenceTypeId = 1, ScheduleReoccurrenceName = "One Time" };
            App.GeneralDatabase.SaveCalendarEvent(eveEvent);
            var annEvent = new CalendarEvent { OwnerId = 1000, IsOwnerIdServerId = 1, IsSchedule = false, MediumId = 2, MediumName = "Email", StartDate = DateTime.Today.AddHours(11), UserId = 1, Remarks = "Sent prices" };
            App.GeneralDatabase.SaveCalendarEvent(annEvent);
            // A child of the history event; the pending event count below is 2, not 3, so child
            // rows are not counted.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { ParentId = annEvent.LocalId, OwnerId = 1000, IsOwnerIdServerId = 1, MediumName = "Email", StartDate = DateTime.Today.AddDays(7), UserId = 1 });

            var sync = OpenSyncTab(root);
            var model = (SettingsViewModel)sync.BindingContext;
            Assert.Equal((2, 2), (model.PendingContacts, model.PendingCalendarEvents));
            sync.Click("Push Unsaved Work");

            Ui.WaitUntil(() => model.PendingContacts == 0 && model.PendingCalendarEvents == 0);
            var uploaded = db.GetContactFull(eve.LocalId);
            var onServer = Server.Data.Contacts.Single(c => c.Person.LastName == "Evans");
            // The uploaded contact takes the server's person id and is no longer dirty; its phone
            // and address take their server ids too.
            Assert.Equal((onServer.Person.Id, 0), (uploaded.ServerId, uploaded.IsDirty));
            Assert.Equal(onServer.Phones.Single().Id, db.GetContactFull_Phone(phone.LocalId).ServerId);
            Assert.Equal(onServer.Addresses.Single().Id, db.GetContactFull_Address(address.LocalId).ServerId);
            // The deactivated contact is removed locally once the server has it as inactive.
            Assert.Null(db.GetContactFull(bob.LocalId));
            Assert.False(Server.Data.Contacts.Single(c => c.Person.Id == 1001).Person.IsActive);
            // All three event rows, the child included, leave the local table once pushed.
            Assert.Empty(App.GeneralDatabase.GetCalendarEvents());
            Assert.Contains(Server.Data.Schedules, s => s.OwnerId == onServer.Person.Id && s.MediumName == "Call");
            Assert.Contains(Server.Data.Histories, h => h.OwnerId == 1000 && h.Note == "Sent prices");
            // Log rows are grouped by object name: contact uploads log under "C-Up" and events
            // under "Cal", and empty names are ignored.
            Assert.Equal(new[] { "C-Up", "Cal" }, App.GeneralDatabase.GetSyncLogs().Select(l => l.ObjectName).Where(n => n != "").Distinct().OrderBy(n => n));
        }

        [Fact]
        public void PushUnsavedWork_NoNetworkOnlyLogs_RefusedContactStaysDirty_EventOfUnsyncedContactSkipped()
        {
            var root = LogInWithContactsDatabase();
            App.GeneralDatabase.SaveSettings(new Settings { LocalId = 7, Value = "False" });
            var db = App.ContactsDatabase;
            var ann = db.GetContactFullByServerId(1000);
            ann.IsDirty = 1;
            db.SaveContactFull(ann);
            // Removing the contact from the server makes its upload fail, and the local row stays
            // dirty.
            Server.Data.Contacts.RemoveAll(c => c.Person.Id == 1000);
            // Owner 999 is a local id with no contact behind it, so the event cannot be sent.
            App.GeneralDatabase.SaveCalendarEvent(new CalendarEvent { OwnerId = 999, IsOwnerIdServerId = 0, IsSchedule = true, MediumId = 1, MediumName = "Call", StartDate = DateTime.Today.AddHours(9), UserId = 1 });
            // Clearing the log lets Logged compare only this test's messages.
            App.GeneralDatabase.DeleteSyncLogs();
            string[] Logged() => App.GeneralDatabase.GetSyncLogs().Select(l => l.Message).ToArray();
            var sync = OpenSyncTab(root);

            // With DEVICE_NETWORK set to "off", the push only logs the missing connection, and
            // that row is present right after the click.
            Environment.SetEnvironmentVariable("DEVICE_NETWORK", "off");
            sync.Click("Push Unsaved Work");
            Assert.Equal(new[] { Resources.Strings.SyncTriggerdButNoConnection }, Logged());

            Environment.SetEnvironmentVariable("DEVICE_NETWORK", null);
            sync.Click("Push Unsaved Work");
            Ui.WaitUntil(() => Logged().Contains(Resources.Strings.EventCantBeSyncedBecauseContactNotSynced));
            // The refusal is logged with the contact's local id and the server's error text.
            Assert.Contains(string.Format(Resources.Strings.ContactNotSynced, ann.LocalId, "Unknown contact 1000."), Logged());
            Assert.Equal(1, db.GetContactFull(ann.LocalId).IsDirty);
            // The event whose contact has no server id stays in the local table.
            Assert.Single(App.GeneralDatabase.GetCalendarEvents());
        }

        [Fact]
        public void DeviceContactsUpload_RefusedWithoutDatabaseOrSelection_UploadsTheSelected()
        {
            // Logs in without downloading the contacts database.
            var root = (RootPage)LogIn().MainPage;
            var device = CrossJmContacts.Current;
            var zed = new Contact(null, "me@example.com", "com.google") { FirstName = "Zed", Surname = "Zimmer", Prefix = "Mr" };
            zed.Phones.Add(new Phone(null, "555-0707", PhoneType.Mobile));
            zed.Emails.Add(new Email(null, "zed@example.com", EmailType.Work));
            zed.Addresses.Add(new PostalAddress(null, "7 Bay St", "Toledo", "43604", "OH", AddressType.Work));
            device.InsertContact(zed);
            device.InsertContact(new Contact(null, "me@example.com", "com.google") { FirstName = "Yan", Surname = "Yu" });

            var sync = OpenSyncTab(root);
            sync.Click("Select and Push Up Contacts");
            // Without the contacts database, the upload is refused with an alert.
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.ContactsDatabaseNotReady);

            ApiConnector.Instance.DownloadContactsDatabase(DAL.CrmContactsDatabase.GetFullDatabaseFileName()).Wait();
            _ = App.ContactsDatabase;
            sync.Click("Select and Push Up Contacts");
            var picker = (DeviceContactsPicker)HeadlessForms.VisiblePage;
            var model = (DeviceContactsPickerViewModel)picker.BindingContext;
            // The picker loads device contacts in the background; both inserted contacts must be
            // listed before clicking.
            Ui.WaitUntil(() => model.DeviceContacts?.Count == 2);
            picker.Click("Upload");
            // Upload with nothing selected only shows an alert.
            Assert.Contains(HeadlessForms.Alerts, a => a.Message == Resources.Strings.NoDeviceContactSelectedForUpload);

            picker.Click("Select all");
            picker.Click("Deselect all");
            // Deselect all clears every selection made by Select all.
            Assert.DoesNotContain(model.DeviceContacts, c => c.IsSelected);
            picker.Click("Select all");
            picker.Click("Upload");

            var db = App.ContactsDatabase;
            // Uploaded contacts are stored locally with their device id; two such rows mean both
            // contacts were saved.
            Ui.WaitUntil(() => db.GetContactsWithNativeDeviceId().Count == 2);
            var local = db.GetContactsContaining("zimmer").Single();
            var onServer = Server.Data.Contacts.Single(c => c.Person.LastName == "Zimmer");
            // The server id comes back into the local row, the device prefix becomes the
            // salutation, and the work email becomes the email.
            Assert.Equal((onServer.Person.Id, "Mr", "zed@example.com"), (local.ServerId, local.Salutation, local.Email));
            Assert.Equal(new[] { ("555-0707", onServer.Phones.Single().Id) }, db.GetContactFullPhonesByParent(local.LocalId).Select(p => (p.PhoneNumber, p.ServerId)));
            // The device address's fourth value, "OH", lands in the local State field.
            Assert.Equal(new[] { ("Toledo", "OH") }, db.GetContactFullAddressesByParent(local.LocalId).Select(a => (a.City, a.State)));

            ((NavigationPage)picker.Parent).Back();
            sync.Click("Select and Push Up Contacts");
            var again = (DeviceContactsPickerViewModel)HeadlessForms.VisiblePage.BindingContext;
            Ui.WaitUntil(() => again.DeviceContacts?.Count == 2);
            // After the upload, reopening the picker lists both contacts as no longer uploadable.
            Assert.All(again.DeviceContacts, c => Assert.False(c.Uploadable));
        }

        [Fact]
        public void SyncLogPage_ListsTheRowsNewestFirst()
        {
            var root = (RootPage)LogIn().MainPage;
            App.GeneralDatabase.DeleteSyncLogs();
            // The rows are saved oldest first, and the page must show them in reverse.
            App.GeneralDatabase.SaveSyncLog(new SyncLog { ObjectName = "Contact", EventDate = DateTime.Now.AddMinutes(-5), Message = "older" });
            App.GeneralDatabase.SaveSyncLog(new SyncLog { ObjectName = "CalendarEvent", EventDate = DateTime.Now, Message = "newer" });

            OpenSyncTab(root).Click("Show Synchronization Logs");

            var page = Assert.IsType<SyncLogPage>(HeadlessForms.VisiblePage);
            // Take(2) allows for rows the app logs after the delete.
            Assert.Equal(new[] { "newer", "older" }, ((SyncLogPageViewModel)page.BindingContext).Items.Select(i => i.Message).Take(2));
        }
    }
}
