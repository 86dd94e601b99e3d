using ContactsPhone.DTO;
using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed contacts response; data is a public field hiding the base object.
    /// </summary>
    public class GetContactsResponse : JsonResponse
    {
        new public List<Person> data;
    }
}
