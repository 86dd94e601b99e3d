/*
 * Adds to GenericEvent an event's type, medium, owner name and remarks; the schedule time is held
 * as a string.
 */
namespace ContactsPhone.DTO
{
    public class ScheduledEvent : GenericEvent
    {
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public string ScheduleDateTimeIso { get; set; }
        public string Remarks { get; set; }
        public string OwnerName { get; set; }
        public long MediumId { get; set; }
        public string MediumName { get; set; }
    }
}
