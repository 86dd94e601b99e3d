using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Schedule event as returned by the API; TypeId and TypeName describe the recurrence, MediumId
    /// and MediumName the channel.
    /// </summary>
    public class ContactCommunicationSchedule
    {
        public long? Id { get; set; }
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public string ScheduleDateTimeIso { get; set; }
        public long UserId { get; set; }
        public string User { get; set; } //The full name of this schedule event's participant.
        public string Remarks { get; set; }
        public long OwnerId { get; set; }
        public string OwnerName { get; set; }
        public bool IsActive { get; set; }
        public long MediumId { get; set; }
        public string MediumName { get; set; }

        /// <summary>
        /// Converts this DTO schedule event into a local calendar event table entity.
        /// </summary>
        public DAL.Tables.CalendarEvent SaveToCalendarEvent()
        {
            // TypeId and TypeName go into the recurrence fields while MediumId and MediumName keep
            // the channel; HistoryEventId stays null because this is a schedule.
            var calendarEventToPersist = new DAL.Tables.CalendarEvent()
            {
                HistoryEventId = null,
                IsActive = (this.IsActive ? 1 : 0),
                IsDirty = 0, //api events are not dirty because they already exist on the server
                IsOwnerIdServerId = 1,
                IsSchedule = true,
                MediumId = this.MediumId,
                MediumName = this.MediumName,
                OwnerId = this.OwnerId,
                Remarks = this.Remarks,
                ScheduledEventId = this.Id,
                ScheduleReoccurrenceName = this.TypeName,
                ScheduleReoccurrenceTypeId = this.TypeId,
                ServerId = this.Id,
                StartDate = Utilities.ConvertIsoDateTimeToDateTime(this.ScheduleDateTimeIso),
                Title = "",
                UserId = this.UserId,
            };
            return calendarEventToPersist;
        }
    }

}
