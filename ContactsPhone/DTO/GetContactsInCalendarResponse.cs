using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed calendar contacts response; data hides the base object with contacts.
    /// </summary>
    public class GetContactsInCalendarResponse : JsonResponse
    {
        new public List<CalendarContact> data { get; set; }
    }
}
