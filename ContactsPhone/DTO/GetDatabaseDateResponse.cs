/*
 * Typed response whose data carries the server's database date as a single string.
 */
namespace ContactsPhone.DTO
{
    public class DatabaseDateResponse
    {
        public string DatabaseDate { get; set; }
    }

    public class GetDatabaseDateResponse : JsonResponse
    {
        new public DatabaseDateResponse data { get; set; }
    }
}
