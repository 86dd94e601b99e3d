/*
 * Carries one contact entry from the calendar contacts response, with its optional account.
 */
namespace ContactsPhone.DTO
{
    public class CalendarContact
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public long? AccountId { get; set; }
        public string AccountName { get; set; }
    }
}
