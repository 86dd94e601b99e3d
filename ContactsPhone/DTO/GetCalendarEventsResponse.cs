using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed calendar events response; data hides the base object with events.
    /// </summary>
    class GetCalendarEventsResponse : JsonResponse
    {
        new public List<CalendarEvent> data { get; set; }
    }
}
