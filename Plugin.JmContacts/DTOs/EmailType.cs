/*
 * Kinds of email address; Unknown is first, so it is the enum's default value.
 */
namespace Plugin.JmContacts.DTOs
{
    public enum EmailType
    {
        Unknown,
        Home,
        Work,
        Other
    }
}
