// Stand-in for Android.Provider's ContactsContract: the content URIs, column names, content item
// types and data kinds that Plugin.JmContacts uses, with Android's own names and values.
namespace Android.Provider
{
    public enum PhoneDataKind { Custom = 0, Home = 1, Mobile = 2, Work = 3, FaxWork = 4, FaxHome = 5, Pager = 6, Other = 7 }
    public enum EmailDataKind { Custom = 0, Home = 1, Work = 2, Other = 3, Mobile = 4 }
    public enum AddressDataKind { Custom = 0, Home = 1, Work = 2, Other = 3 }

    public static class ContactsContract
    {
        const string Authority = "content://com.android.contacts/";

        public static class RawContacts
        {
            public static readonly Android.Net.Uri ContentUri = new Android.Net.Uri(Authority + "raw_contacts");
            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string AccountName = "account_name";
                public const string AccountType = "account_type";
            }
        }

        public static class Contacts
        {
            public static readonly Android.Net.Uri ContentUri = new Android.Net.Uri(Authority + "contacts");
        }

        public static class Data
        {
            public static readonly Android.Net.Uri ContentUri = new Android.Net.Uri(Authority + "data");
            public static class InterfaceConsts
            {
                public const string Id = "_id";
            }
        }

        public static class Groups
        {
            public static readonly Android.Net.Uri ContentUri = new Android.Net.Uri(Authority + "groups");
            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string AccountName = "account_name";
                public const string AccountType = "account_type";
                public const string Title = "title";
                public const string Favorites = "favorites";
                public const string GroupIsReadOnly = "group_is_read_only";
            }
        }

        public static class CommonDataKinds
        {
            public static class StructuredName
            {
                public const string ContentItemType = "vnd.android.cursor.item/name";
                public const string GivenName = "data2";
                public const string FamilyName = "data3";
                public const string Prefix = "data4";
                public const string Suffix = "data6";
            }

            public static class Nickname
            {
                public const string ContentItemType = "vnd.android.cursor.item/nickname";
                public const string Name = "data1";
            }

            public static class SipAddress
            {
                public const string ContentItemType = "vnd.android.cursor.item/sip_address";
            }

            public static class Organization
            {
                public const string ContentItemType = "vnd.android.cursor.item/organization";
                public const string Company = "data1";
                public const string Title = "data4";
            }

            public static class Phone
            {
                public const string ContentItemType = "vnd.android.cursor.item/phone_v2";
                public const string Number = "data1";
                public static class InterfaceConsts { public const string Type = "data2"; }
            }

            public static class Website
            {
                public const string ContentItemType = "vnd.android.cursor.item/website";
                public const string Url = "data1";
            }

            public static class Email
            {
                public const string ContentItemType = "vnd.android.cursor.item/email_v2";
                public const string Address = "data1";
                public static class InterfaceConsts { public const string Type = "data2"; }
            }

            public static class StructuredPostal
            {
                public const string ContentItemType = "vnd.android.cursor.item/postal-address_v2";
                public const string Street = "data4";
                public const string City = "data7";
                public const string Postcode = "data9";
                public const string Country = "data10";
                public static class InterfaceConsts { public const string Type = "data2"; }
            }

            public static class GroupMembership
            {
                public const string ContentItemType = "vnd.android.cursor.item/group_membership";
            }
        }
    }
}
