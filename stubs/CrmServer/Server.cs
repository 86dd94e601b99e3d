// Replacement for the CRM's API server (it can't be had here): the Mobile and MobileAdmin calls
// that ApiConnector makes, with tickets, 401 for an unknown ticket and 403 for MobileAdmin calls of
// a user without the admin right; the contacts database file; the maintenance XML; uploaded support
// files kept. Its data comes from a seed file and changes are kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ContactsPhone.DAL.Tables;
using ContactsPhone.DTO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace CrmServer
{
    public class SeedUser
    {
        public long Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Admin { get; set; }
    }

    /// <summary>The server's data: the seed file's shape.</summary>
    public class CrmData
    {
        public List<SeedUser> Users { get; set; } = new List<SeedUser>();
        public List<ContactsPhone.DTO.Codelist> Codelists { get; set; } = new List<ContactsPhone.DTO.Codelist>();
        public List<Organization> Accounts { get; set; } = new List<Organization>();
        public List<PersonWithPhonesAddressesMobile> Contacts { get; set; } = new List<PersonWithPhonesAddressesMobile>();
        public List<ContactCommunicationSchedule> Schedules { get; set; } = new List<ContactCommunicationSchedule>();
        public List<ContactCommunicationHistory> Histories { get; set; } = new List<ContactCommunicationHistory>();
        public Maintenance Maintenance { get; set; }
    }

    public class Server
    {
        const string IsoFormat = "yyyy-MM-ddTHH:mm:ss";
        readonly object locker = new object();
        readonly CrmData data;
        readonly string uploadFolder;
        readonly Dictionary<string, SeedUser> tickets = new Dictionary<string, SeedUser>();
        readonly Dictionary<object, DateTime> modified = new Dictionary<object, DateTime>();
        long lastId = 100000;

        Server(CrmData data, string uploadFolder)
        {
            this.data = data;
            this.uploadFolder = uploadFolder;
        }

        public static (WebApplication App, Server Server) Build(int port, string seedFile, string uploadFolder)
        {
            var server = new Server(JsonConvert.DeserializeObject<CrmData>(File.ReadAllText(seedFile)), uploadFolder);
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            app.MapGet("/maintenance.xml", server.MaintenanceXml);
            app.Map("/{area}/{ticket}/{action}", server.Handle);
            return (app, server);
        }

        /// <summary>The data it serves now, changes included.</summary>
        public CrmData Data => data;

        /// <summary>Seed data counts as changed before any date a client holds.</summary>
        DateTime Modified(object item) => modified.TryGetValue(item, out var date) ? date : DateTime.MinValue;

        /// <summary>Marks an item of Data as changed now, for the "changed since" calls.</summary>
        public void Touch(object item) => modified[item] = DateTime.UtcNow;

        static string Reply(object payload, bool success = true, int resultCode = 200, string msg = "") =>
            JsonConvert.SerializeObject(new JsonResponse { success = success, resultCode = resultCode, msg = msg, data = payload });

        async Task MaintenanceXml(HttpContext context)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(Maintenance)).Serialize(writer, data.Maintenance);
            context.Response.ContentType = "application/xml";
            await context.Response.WriteAsync(writer.ToString());
        }

        async Task Handle(HttpContext context, string area, string ticket, string action)
        {
            var request = context.Request;
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                await request.Body.CopyToAsync(buffer);
                body = buffer.ToArray();
            }
            string text = System.Text.Encoding.UTF8.GetString(body);
            string Query(string name) => request.Query[name].ToString();

            if (area == "Mobile" && ticket == "EmptyKey" && action == "Login")
            {
                await context.Response.WriteAsync(Login(text));
                return;
            }
            SeedUser user;
            lock (locker)
                tickets.TryGetValue(ticket, out user);
            if (user == null)
            {
                await context.Response.WriteAsync(Reply(null, false, 401, "Unknown ticket."));
                return;
            }
            if (area == "MobileAdmin" && !user.Admin)
            {
                await context.Response.WriteAsync(Reply(null, false, 403, "Insufficient permissions."));
                return;
            }
            if (action == "GetContactsDatabase")
            {
                context.Response.ContentType = "application/octet-stream";
                await context.Response.Body.WriteAsync(ContactsDatabase());
                return;
            }
            string reply;
            lock (locker)
            {
                switch (action)
                {
                    case "Logoff":
                        tickets.Remove(ticket);
                        reply = Reply(null);
                        break;
                    case "GetCodelists":
                        reply = Reply(data.Codelists);
                        break;
                    case "GetUsers":
                        reply = Reply(data.Users.Select(u => new ContactsPhone.DTO.User { Id = u.Id, UserName = u.UserName }));
                        break;
                    case "GetAccountsMobile":
                        var accountsSince = Since(Query("lastSyncDateIso"));
                        reply = Reply(data.Accounts.Where(a => Modified(a) >= accountsSince));
                        break;
                    case "GetContactsFull":
                        var contactsSince = Since((string)JObject.Parse(text)["LastSyncDateIso"]);
                        reply = Reply(data.Contacts.Where(c => Modified(c) >= contactsSince));
                        break;
                    case "SetContactFull":
                        var posted = JsonConvert.DeserializeObject<PersonWithPhonesAddressesServer>(text);
                        reply = posted.Person.Id == null || Known(posted.Person.Id.ToString()) ? Reply(SetContactFull(posted)) : UnknownContact(posted.Person.Id.ToString());
                        break;
                    case "GetContactsDatabaseDate":
                        reply = Reply(new DatabaseDateResponse { DatabaseDate = Iso(DateTime.UtcNow) });
                        break;
                    case "GetCalendarEvents":
                        reply = Reply(CalendarEvents(Query("userId"), Query("contactId"), Query("organizationId"), Query("searchTerms"), Query("start"), Query("end")));
                        break;
                    case "SetContactCommSchedule":
                        reply = Reply(SetSchedule(JsonConvert.DeserializeObject<ScheduledEvent>(text)));
                        break;
                    case "SetContactCommHistory":
                        reply = Reply(SetHistory(JsonConvert.DeserializeObject<HistoryEvent>(text)));
                        break;
                    case "GetContactCommSchedule":
                        reply = !Known(Query("contactid")) ? UnknownContact(Query("contactid")) : Reply(Schedules(Query("contactid"), Query("userid"), Query("mediumid")));
                        break;
                    case "GetContactCommHistory":
                        reply = !Known(Query("contactid")) ? UnknownContact(Query("contactid")) : Reply(data.Histories.Where(h => h.OwnerId.ToString() == Query("contactid")));
                        break;
                    case "GetContactsInCalendar":
                        reply = Reply(ContactsInCalendar());
                        break;
                    case "UploadSupportLogs":
                        Directory.CreateDirectory(uploadFolder);
                        File.WriteAllBytes(Path.Combine(uploadFolder, Path.GetFileName(Query("filename"))), body);
                        reply = Reply(null);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        reply = Reply(null, false, 404, "Unknown action " + action);
                        break;
                }
            }
            await context.Response.WriteAsync(reply);
        }

        string Login(string body)
        {
            var credentials = JObject.Parse(body);
            lock (locker)
            {
                var user = data.Users.FirstOrDefault(u => u.UserName == (string)credentials["Username"] && u.Password == (string)credentials["Password"]);
                if (user == null)
                    return Reply(null, false, 401, "Incorrect username or password.");
                var ticket = Guid.NewGuid().ToString("N");
                tickets[ticket] = user;
                return Reply(new { Ticket = ticket, UserId = user.Id, user.UserName });
            }
        }

        static string Iso(DateTime date) => date.ToString(IsoFormat, CultureInfo.InvariantCulture);

        static DateTime ParseIso(string iso) => DateTime.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None);

        static DateTime Since(string iso) => string.IsNullOrEmpty(iso) ? DateTime.MinValue : ParseIso(iso);

        long NewId() => ++lastId;

        /// <summary>Inserts or updates the person with its rows; new rows get ids, and each keeps its DeviceLocalId.</summary>
        PersonWithPhonesAddressesServer SetContactFull(PersonWithPhonesAddressesServer posted)
        {
            var person = posted.Person;
            var stored = data.Contacts.FirstOrDefault(c => person.Id != null && c.Person.Id == person.Id);
            if (stored == null)
            {
                person.Id = NewId();
                stored = new PersonWithPhonesAddressesMobile { Phones = new List<PersonPhone>(), Addresses = new List<PersonAddress>(), SearchTerms = new List<PersonSearchTermMobile>() };
                data.Contacts.Add(stored);
            }
            stored.Person = person;
            foreach (var phone in posted.Phones ?? new List<PersonPhone>())
            {
                phone.Id = phone.Id > 0 ? phone.Id : NewId();
                phone.OwnerId = person.Id;
                stored.Phones.RemoveAll(p => p.Id == phone.Id);
                stored.Phones.Add(phone);
            }
            foreach (var address in posted.Addresses ?? new List<PersonAddress>())
            {
                address.Id = address.Id > 0 ? address.Id : NewId();
                address.OwnerId = person.Id;
                stored.Addresses.RemoveAll(a => a.Id == address.Id);
                stored.Addresses.Add(address);
            }
            var terms = data.Codelists.Where(c => c.Identifier == "SearchTerms").SelectMany(c => c.Content).ToList();
            // A posted term list is the contact's whole list: a term left out was removed.
            if (posted.SearchTerms?.Terms != null)
                stored.SearchTerms.Clear();
            foreach (var term in posted.SearchTerms?.Terms ?? new List<PersonSearchTermServer>())
            {
                var item = terms.FirstOrDefault(t => t.Id == term.Id.ToString());
                stored.SearchTerms.RemoveAll(t => t.Id == term.Id);
                stored.SearchTerms.Add(new PersonSearchTermMobile { Id = term.Id, OwnerId = person.Id, IsActive = term.IsActive, TermName = item?.Title, CategoryName = item?.CategoryName });
            }
            if (!person.IsActive)
            {
                stored.Phones.ForEach(p => p.IsActive = false);
                stored.Addresses.ForEach(a => a.IsActive = false);
            }
            Touch(stored);
            posted.Person = person;
            return posted;
        }

        /// <summary>A SQLite file with the contacts database's tables, built from the current data.</summary>
        byte[] ContactsDatabase()
        {
            var file = Path.Combine(Path.GetTempPath(), $"crm-contacts-{Guid.NewGuid():N}.db3");
            lock (locker)
            {
                using (var db = new SQLiteConnection(file))
                {
                    db.CreateTable<ContactFull>();
                    db.CreateTable<ContactFull_Phone>();
                    db.CreateTable<ContactFull_Address>();
                    db.CreateTable<ContactFull_SearchTerm>();
                    db.CreateTable<AccountFull>();
                    var accountIds = new Dictionary<long, long>();
                    foreach (var account in data.Accounts.Where(a => a.IsActive))
                    {
                        var row = new AccountFull { ServerId = account.Id, Name = account.Name, IsActive = 1 };
                        db.Insert(row);
                        accountIds[account.Id.Value] = row.LocalId;
                    }
                    foreach (var contact in data.Contacts.Where(c => c.Person.IsActive))
                    {
                        var row = ContactFull.LoadFromDTO(contact.Person);
                        row.Title = contact.Person.FirstName + " " + contact.Person.LastName;
                        row.AccountLocalId = contact.Person.AccountId != null && accountIds.TryGetValue(contact.Person.AccountId.Value, out var local) ? local : (long?)null;
                        db.Insert(row);
                        foreach (var phone in contact.Phones.Where(p => p.IsActive))
                        {
                            var phoneRow = ContactFull_Phone.LoadFromDTO(phone);
                            phoneRow.ParentId = row.LocalId;
                            db.Insert(phoneRow);
                        }
                        foreach (var address in contact.Addresses.Where(a => a.IsActive))
                        {
                            var addressRow = ContactFull_Address.LoadFromDTO(address);
                            addressRow.ParentId = row.LocalId;
                            db.Insert(addressRow);
                        }
                        foreach (var term in contact.SearchTerms.Where(t => t.IsActive))
                        {
                            var termRow = ContactFull_SearchTerm.LoadFromDTO(term);
                            termRow.ParentId = row.LocalId;
                            db.Insert(termRow);
                        }
                    }
                }
            }
            var bytes = File.ReadAllBytes(file);
            File.Delete(file);
            return bytes;
        }

        PersonWithPhonesAddressesMobile ContactOf(long ownerId) => data.Contacts.FirstOrDefault(c => c.Person.Id == ownerId);

        string Title(long owner) => ContactOf(owner) is PersonWithPhonesAddressesMobile c ? c.Person.FirstName + " " + c.Person.LastName : "";

        bool Known(string contactId) => long.TryParse(contactId, out var id) && ContactOf(id) != null;

        /// <summary>A contact id the server does not hold is refused, as the CRM refuses it.</summary>
        static string UnknownContact(string contactId) => Reply(null, false, 404, $"Unknown contact {contactId}.");

        List<ContactsPhone.DTO.CalendarEvent> CalendarEvents(string userId, string contactId, string accountId, string regions, string start, string end)
        {
            var from = ParseIso(start);
            var to = ParseIso(end);
            var regionIds = regions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            bool Matches(long owner, long user, DateTime date)
            {
                var contact = ContactOf(owner);
                return date >= from && date < to
                    && (string.IsNullOrEmpty(userId) || userId == "0" || userId == user.ToString())
                    && (string.IsNullOrEmpty(contactId) || contactId == "0" || contactId == owner.ToString())
                    && (string.IsNullOrEmpty(accountId) || accountId == "0" || contact?.Person.AccountId?.ToString() == accountId)
                    && (regionIds.Count == 0 || contact != null && contact.SearchTerms.Any(t => t.IsActive && regionIds.Contains(t.Id ?? 0)));
            }
            var events = data.Schedules.Where(s => s.IsActive).SelectMany(s => Occurrences(s, to).Select(date => (s, date))).Where(o => Matches(o.s.OwnerId, o.s.UserId, o.date)).Select(o => new ContactsPhone.DTO.CalendarEvent
            {
                schedule_id = o.s.Id, medium_id = o.s.MediumId, communication_medium = o.s.MediumName, contact_id = o.s.OwnerId, title = Title(o.s.OwnerId),
                schedule_reoccurrence = o.s.TypeName, schedule_reoccurrence_id = o.s.TypeId, start = Iso(o.date), end = Iso(o.date),
                remarks = o.s.Remarks, communicator_id = o.s.UserId, communicator_name = o.s.User, event_type = "schedule", record_type = "schedule"
            });
            var history = data.Histories.Where(h => h.IsActive && Matches(h.OwnerId, h.UserId, ParseIso(h.ContactDateTimeIso))).Select(h => new ContactsPhone.DTO.CalendarEvent
            {
                history_id = h.Id, schedule_id = h.ScheduleEventId, medium_id = h.TypeId, communication_medium = h.TypeName, contact_id = h.OwnerId, title = Title(h.OwnerId),
                start = h.ContactDateTimeIso, end = h.ContactDateTimeIso, remarks = h.Note, communicator_id = h.UserId, communicator_name = h.User, event_type = "history", record_type = "history"
            });
            return events.Concat(history).ToList();
        }

        /// <summary>The n-th date of each recurrence, stepped as the app's own copies of a schedule are.</summary>
        static readonly Dictionary<string, Func<DateTime, int, DateTime>> Recurrences = new Dictionary<string, Func<DateTime, int, DateTime>>
        {
            ["daily"] = (first, n) => first.AddDays(n),
            ["weekly"] = (first, n) => first.AddDays(7 * n),
            ["monthly"] = (first, n) => first.AddMonths(n),
            ["quarterly"] = (first, n) => first.AddMonths(3 * n),
            ["every 6 months"] = (first, n) => first.AddMonths(6 * n),
            ["yearly"] = (first, n) => first.AddYears(n),
        };

        /// <summary>A schedule's dates before end: its first date, and for a repeating one each later one.</summary>
        static IEnumerable<DateTime> Occurrences(ContactCommunicationSchedule schedule, DateTime end)
        {
            var first = ParseIso(schedule.ScheduleDateTimeIso);
            if (!Recurrences.TryGetValue((schedule.TypeName ?? "").ToLower(), out var step))
                return new[] { first };
            return Enumerable.Range(0, int.MaxValue).Select(n => step(first, n)).TakeWhile(date => date < end);
        }

        long SetSchedule(ScheduledEvent posted)
        {
            var stored = data.Schedules.FirstOrDefault(s => posted.Id != null && s.Id == posted.Id);
            if (stored == null)
            {
                stored = new ContactCommunicationSchedule { Id = NewId() };
                data.Schedules.Add(stored);
            }
            stored.TypeId = posted.TypeId;
            stored.TypeName = posted.TypeName;
            stored.ScheduleDateTimeIso = posted.ScheduleDateTimeIso;
            stored.UserId = posted.UserId;
            stored.User = data.Users.FirstOrDefault(u => u.Id == posted.UserId)?.UserName;
            stored.Remarks = posted.Remarks;
            stored.OwnerId = posted.OwnerId;
            stored.OwnerName = Title(posted.OwnerId);
            stored.IsActive = posted.IsActive;
            stored.MediumId = posted.MediumId;
            stored.MediumName = posted.MediumName;
            return stored.Id.Value;
        }

        long SetHistory(HistoryEvent posted)
        {
            var stored = data.Histories.FirstOrDefault(h => posted.Id != null && h.Id == posted.Id);
            if (stored == null)
            {
                stored = new ContactCommunicationHistory { Id = NewId() };
                data.Histories.Add(stored);
            }
            stored.TypeId = posted.TypeId;
            stored.TypeName = posted.TypeName;
            stored.ContactDateTimeIso = posted.ContactDateTimeIso;
            stored.UserId = posted.UserId;
            stored.User = data.Users.FirstOrDefault(u => u.Id == posted.UserId)?.UserName;
            stored.Note = posted.Note;
            stored.OwnerId = posted.OwnerId;
            stored.IsActive = posted.IsActive;
            stored.ScheduleEventId = posted.ScheduleEventId;
            stored.ScheduleEventDesc = posted.ScheduleEventDesc;
            return stored.Id.Value;
        }

        /// <summary>The contact's active schedules for the user and medium, whatever their date, so that a
        /// history can be linked to an upcoming one.</summary>
        IEnumerable<ContactCommunicationSchedule> Schedules(string contactId, string userId, string mediumId) =>
            data.Schedules.Where(s => s.IsActive && s.OwnerId.ToString() == contactId
                && (string.IsNullOrEmpty(userId) || userId == "0" || s.UserId.ToString() == userId)
                && (string.IsNullOrEmpty(mediumId) || s.MediumId.ToString() == mediumId));

        IEnumerable<CalendarContact> ContactsInCalendar()
        {
            var owners = data.Schedules.Where(s => s.IsActive).Select(s => s.OwnerId).Concat(data.Histories.Where(h => h.IsActive).Select(h => h.OwnerId)).Distinct();
            return owners.Select(ContactOf).Where(c => c != null).Select(c => new CalendarContact
            {
                Id = c.Person.Id.Value, Title = c.Person.FirstName + " " + c.Person.LastName, AccountId = c.Person.AccountId,
                AccountName = data.Accounts.FirstOrDefault(a => a.Id == c.Person.AccountId)?.Name
            });
        }
    }
}
