using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed history response; data is a public field hiding the base object.
    /// </summary>
    public class GetHistoryEventsResponse : JsonResponse
    {
        new public List<ContactCommunicationHistory> data;
    }
}
