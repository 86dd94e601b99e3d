/*
 * Kinds of phone number; Unknown is first, so it is the enum's default value.
 */
namespace Plugin.JmContacts.DTOs
{
    public enum PhoneType
    {
        Unknown,
        Mobile,
        Home,
        Work,
        Fax,
        Pager,
        Other
    }
}
