using ContactsPhone.DTO;
using System.Collections.Generic;

namespace ContactsPhone.DTO
{
    /// <summary>
    /// Typed full contacts response; data hides the base object with persons.
    /// </summary>
    public class GetContactsFullResponse : JsonResponse
    {
        new public List<PersonWithPhonesAddressesMobile> data { get; set; }
    }
}
