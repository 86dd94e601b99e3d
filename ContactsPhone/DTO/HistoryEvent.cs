/*
 * Adds history details to GenericEvent. GenericEvent's Id reads null when ServerId is 0, which
 * marks a local event.
 */
namespace ContactsPhone.DTO
{
    public class HistoryEvent : GenericEvent
    {
        public long TypeId { get; set; }
        public string TypeName { get; set; }
        public string ContactDateTimeIso { get; set; }
        public string Note { get; set; }
        public long? ScheduleEventId { get; set; } //nullable
        public string ScheduleEventDesc { get; set; } //nullable
    }
}
