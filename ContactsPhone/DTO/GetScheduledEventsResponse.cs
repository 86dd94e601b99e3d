using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed schedule response; data is a public field hiding the base object.
    /// </summary>
    public class GetScheduledEventsResponse : JsonResponse
    {
        new public List<ContactCommunicationSchedule> data;
    }
}
