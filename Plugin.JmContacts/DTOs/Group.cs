/*
 * Describes a contact group as read from the device. Id, account name and type, the read-only flag
 * and the favourites flag are set once through the constructor and exposed only through getters,
 * while Title is the one property that can be changed afterward, for instance before passing the
 * group to an update.
 */
namespace Plugin.JmContacts.DTOs
{
    //http://developer.android.com/reference/android/provider/ContactsContract.GroupsColumns.html
    //https://developer.apple.com/library/ios/documentation/Contacts/Reference/CNGroupClassReference/
    public class Group
    {
        // ReadOnly data values
        string groupId;
        bool isFavoriteGroup;
        string accountName;
        string accountType;
        bool isReadOnly;

        // public props
        public string GroupId
        {
            get
            {
                return this.groupId;
            }
        }

        public bool IsFavoritesGroup
        {
            get
            {
                return this.isFavoriteGroup;
            }
        }

        public string AccountName
        {
            get
            {
                return this.accountName;
            }
        }

        public string AccountType
        {
            get
            {
                return this.accountType;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly;
            }
        }

        // just one setable one
        public string Title { get; set; }

        /// <summary>
        /// Parameter order differs from the field order: accountType comes last after title, and
        /// the two bools are read-only first, then favourite, so positional callers must match it.
        /// </summary>
        public Group(string groupId, string accountName, bool isReadOnly, bool isFavoriteGroup, string title, string accountType)
        {
            this.groupId        = groupId;
            this.accountName    = accountName;
            this.accountType    = accountType;
            this.isReadOnly     = isReadOnly;
            this.isFavoriteGroup     = isFavoriteGroup;
            this.Title          = title;
        }
    }
}
