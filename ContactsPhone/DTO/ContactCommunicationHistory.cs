using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;

namespace ContactsPhone.DTO
{

    /// <summary>
    /// History event as returned by the API; an Id of null marks an event not yet on the server.
    /// </summary>
    public class ContactCommunicationHistory
    {
        public long? Id { get; set; }
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public string ContactDateTimeIso { get; set; }
        public long UserId { get; set; }
        public string User { get; set; } //owner employee's full name
        public string Note { get; set; }
        public long OwnerId { get; set; }
        public bool IsActive { get; set; }
        public long? ScheduleEventId { get; set; } //nullable
        public string ScheduleEventDesc { get; set; } //nullable

        /// <summary>
        /// Converts this DTO history event into a local calendar event table entity.
        /// </summary>
        public DAL.Tables.CalendarEvent SaveToCalendarEvent()
        {
            // Server id is stored both as HistoryEventId and ServerId; Title is left empty because
            // the DTO carries none.
            var calendarEventToPersist = new DAL.Tables.CalendarEvent()
            {
                HistoryEventId = this.Id,
                IsActive = (this.IsActive ? 1 : 0),
                IsDirty = 0, //api events are not dirty because they already exist on the server
                IsOwnerIdServerId = 1,
                IsSchedule = false,
                MediumId = this.TypeId,
                MediumName = this.TypeName,
                OwnerId = this.OwnerId,
                Remarks = this.Note,
                ServerId = this.Id,
                StartDate = Utilities.ConvertIsoDateTimeToDateTime(this.ContactDateTimeIso),
                Title = "",
                UserId = this.UserId,
            };

            return calendarEventToPersist;
        }

    }

}
