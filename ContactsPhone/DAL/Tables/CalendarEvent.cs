/*
 * Local row for a calendar entry that is either a scheduled event or a history event, told apart
 * by IsSchedule. LoadFromDTO turns a server record into a row. CreateAndSaveHistoryEvent records a
 * new local history event and starts a sync. SaveToGenericEvent turns a row back into the
 * ScheduledEvent or HistoryEvent object for the server. OwnerId holds either a local or a server
 * contact id, and IsOwnerIdServerId says which.
 */
using System;
using ContactsPhone.Abstractions;
using SQLite;
using ContactsPhone.DTO;
using ContactsPhone.Classes;
using ContactsPhone.Connector;

namespace ContactsPhone.DAL.Tables
{
    public class CalendarEvent : SyncedObject
    {
        [MaxLength(255)]
        public string Title { get; set; }
        [MaxLength(255)]
        public string MediumName { get; set; }
        public DateTime StartDate { get; set; }
        public long MediumId { get; set; }
        [MaxLength(1000)]
        public string Remarks { get; set; }
        public long OwnerId { get; set; }
        public int IsOwnerIdServerId { get; set; }
        public long? ScheduleReoccurrenceTypeId { get; set; }
        public string ScheduleReoccurrenceName { get; set; }
        public long UserId { get; set; }
        public bool IsSchedule { get; set; }
        public long? ScheduledEventId { get; set; }
        public long? HistoryEventId { get; set; }
        public long? ParentId { get; set; }

        /// <summary>
        /// New rows start active; RequestCalendarEventRemoval sets IsActive to 0 instead of
        /// deleting events that have a server id.
        /// </summary>
        public CalendarEvent()
        {
            this.IsActive = 1;
        }

        /// <summary>
        /// ServerId comes from schedule_id when isSchedule is true and from history_id otherwise,
        /// so a schedule with schedule_id 12 gets ServerId 12. LocalId 0 lets SaveObject insert it
        /// as a new row.
        /// </summary>
        public static CalendarEvent LoadFromDTO(DTO.CalendarEvent dto)
        {
            return new CalendarEvent() { HistoryEventId = dto.history_id, IsSchedule = dto.isSchedule, LocalId = 0, MediumId = Convert.ToInt64(dto.medium_id), MediumName = dto.communication_medium, OwnerId = Convert.ToInt64(dto.contact_id), IsOwnerIdServerId = 1, ParentId = 0, Remarks = dto.remarks, ScheduledEventId = dto.schedule_id, ScheduleReoccurrenceName = dto.schedule_reoccurrence, ScheduleReoccurrenceTypeId = dto.schedule_reoccurrence_id, ServerId = Convert.ToInt64(dto.isSchedule ? dto.schedule_id : dto.history_id), StartDate = dto.startDate, Title = dto.title, UserId = dto.communicator_id, IsActive = 1 };
        }

        /// <summary>
        /// Looks up the medium's server id by title in the CommunicationMedium codelist; an unknown
        /// title gives null, which Convert.ToInt64 turns into MediumId 0. The event is saved
        /// locally with the current time before Synchronize(false) is called.
        /// </summary>
        public static void CreateAndSaveHistoryEvent(string mediumTitle, long contactId, string remarks, bool isOwnerIdServerId, string title)
        {
            var mediumId = App.GeneralDatabase.GetCodelistItemIdByTitle("CommunicationMedium", mediumTitle);
            CalendarEvent calendarEvent = new CalendarEvent() { IsActive = 1, IsSchedule = false, MediumId = Convert.ToInt64(mediumId), MediumName = mediumTitle, OwnerId = contactId, IsOwnerIdServerId = isOwnerIdServerId ? 1 : 0, ParentId = null, ScheduledEventId = null, ScheduleReoccurrenceName = "", ScheduleReoccurrenceTypeId = null, StartDate = DateTime.Now, Remarks = remarks, Title = title, UserId = ApiConnector.Instance.LoggedinUserId };
            App.GeneralDatabase.SaveCalendarEvent(calendarEvent);
            QuickDataSynchronizer.Instance.Synchronize(false);
        }

        /// <summary>
        /// Throws for events whose owner id is still local. A schedule maps to ScheduledEvent,
        /// where a null ScheduleReoccurrenceTypeId becomes TypeId 0; anything else maps to
        /// HistoryEvent, which carries MediumId as TypeId.
        /// </summary>
        public GenericEvent SaveToGenericEvent()
        {
            if (this.IsOwnerIdServerId == 0)
            {
                throw new Exception("Contact assigned to this Event has not been synced to server yet. It prevents this Event to be synced.");
            } 
            if (this.IsSchedule)
            {
                return new ScheduledEvent() { ServerId = this.ServerId, OwnerId = this.OwnerId, IsActive = this.IsActive == 1 ? true : false, MediumId = this.MediumId, MediumName = this.MediumName, Remarks = this.Remarks, ScheduleDateTimeIso = Utilities.ConvertDateTimeToIsoDateTime(this.StartDate), TypeId = Convert.ToInt64(this.ScheduleReoccurrenceTypeId), TypeName = this.ScheduleReoccurrenceName, UserId = this.UserId };
            }
            else
            {
                return new HistoryEvent() { ServerId = this.ServerId, OwnerId = this.OwnerId, IsActive = this.IsActive == 1 ? true : false, TypeId = this.MediumId, TypeName = this.MediumName, UserId = this.UserId, ContactDateTimeIso = Utilities.ConvertDateTimeToIsoDateTime(this.StartDate), Note = this.Remarks, ScheduleEventId = this.ScheduledEventId };
            }
        }
    }
}
