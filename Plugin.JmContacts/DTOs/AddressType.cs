/*
 * Kinds of postal address; Unknown is first, so it is the enum's default value.
 */
namespace Plugin.JmContacts.DTOs
{
    public enum AddressType
    {
        Unknown,
        Home,
        Work,
        Other
    }
}
