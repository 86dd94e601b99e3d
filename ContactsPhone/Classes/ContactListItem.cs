/*
 * One contact list row: title, local id, optional server id, and flags for whether an email or a
 * phone number exists.
 */
namespace ContactsPhone.Classes
{
    public class ContactListItem
    {
        public string Title { get; set; }
        public long LocalId { get; set; }
        public long? ServerId { get; set; }
        public bool HasEmail { get; set; }
        public bool HasPhoneNumber { get; set; }
    }
}
