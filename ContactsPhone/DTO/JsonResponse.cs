/*
 * Common response envelope; subclasses hide data with a concrete type for deserialization.
 */
namespace ContactsPhone.DTO
{
    public class JsonResponse
    {
        public bool success { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
        public int resultCode { get; set; }
    }
}
