/*
 * Carries one calendar event's display strings together with the event record they came from.
 */
using ContactsPhone.DAL.Tables;

namespace ContactsPhone.Classes
{
    public class CalendarEventDetail
    {
        public string EventTime { get; set; }
        public string EventDescription { get; set; }
        public string CommunicationMedium { get; set; }
        public CalendarEvent EventObject { get; set; }
    }
}
