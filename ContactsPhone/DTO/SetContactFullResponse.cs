/*
 * A JSON response whose data is a person with phones, addresses and server-side search terms.
 */
namespace ContactsPhone.DTO
{
    public class SetContactFullResponse : JsonResponse
    {
        public PersonWithPhonesAddressesServer data { get; set; }
    }
}
