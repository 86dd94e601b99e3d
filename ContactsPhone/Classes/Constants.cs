namespace ContactsPhone.Classes
{
    public class Constants
    {
        /// <summary>
        /// Ids of rows in the settings table; changing a value would make existing stored settings
        /// be read under the wrong key.
        /// </summary>
        public const int SETTINGS_URL_ID = 1;
        public const int SETTINGS_USERNAME_ID = 2;
        public const int SETTINGS_PASSWORD_ID = 3;
        public const int SETTINGS_REMEMBERLOGIN_ID = 4;
        public const int SETTINGS_LASTCONTACTSYNC_ID = 5;
        public const int SETTINGS_CHECK_CONNECTION_ID = 6;
        public const int SETTINGS_AUTOSYNC_ID = 7;
        public const int SETTINGS_LOGLEVEL_ID = 8;
        public const int SETTINGS_NEARTHRESHOLD_ID = 9;
        public const int SETTINGS_CONTACTSYNCINTERVAL = 10;
        public const int SETTINGS_DOWNLOAD_PROMPT_DISPLAYED_ID = 11;
        public const int SETTINGS_MAINTENANCE_URL_ID = 12;

        public const int LOGIN_TIMEOUT_SEC = 30;
        public const int STANDARD_ACTION_TIMEOUT_SEC = 30;
        public const int LONG_ACTION_TIMEOUT_SEC = 180;

        public const double NEAR_CONTACT_THRESHOLD_DEFAULT = 15;

        /// <summary>
        /// Hours, passed to AddHours in CheckContactAutoSync.
        /// </summary>
        public const double CONTACT_SYNC_INTERVAL_DEFAULT = 12;  // hours

        // NOTE: these are used as parent ids for the Centralized List Items.
        public const string SUPPORT_SUBJECT_SENDSYNCLOGS = "Contacts Phone - logs from device";
        public const string SUPPORT_EMAIL = "support@contactsapp.example";

        /// <summary>
        /// Names of centralized list collections, matched against the data as they are.
        /// </summary>
        public const string CLNAME_MEDIUM = "CommunicationMedium";
        public const string CLNAME_SCHEDULEREOCCURRENCE = "ScheduleReoccurrence";
        public const string CLNAME_PHONETYPE = "Phone";
        public const string CLNAME_ADDRESSTYPE = "Address";
        public const string CLNAME_STATE = "State";

        // NOTE: these are actual DESCRIPTION's or TITLE's of items in Centralized list collections.
        public const string CLITEMTITLE_BILLING = "Billing";
        public const string CLITEMTITLE_SHIPPING = "Shipping";
        public const string CLITEMTITLE_CALL = "Call";
        public const string CLITEMTITLE_EMAIL = "Email";

        // DESCRIPTION's of CL items
        public const string CLITEM_PHONETYPE_CELL = "Cell";
        public const string CLITEM_PHONETYPE_FAX = "Fax";
        public const string CLITEM_PHONETYPE_HOME = "Home";
        public const string CLITEM_PHONETYPE_PRIMARY = "Primary";
        public const string CLITEM_PHONETYPE_WORK = "Work";

        // NOTE: This is really only used in search - and it's the stuffed type name in search terms.
        public const string OBJECTTYPE_PERSON = "person";

        // Don't put sensitive data in these for public release:
        public const string HOCKEYAPPID_IOS = "HOCKEYAPP_IOS_APP_ID_PLACEHOLDER";
        public const string HOCKEYAPPID_ANDROID = "HOCKEYAPP_ANDROID_APP_ID_PLACEHOLDER";
        public const string DEFAULT_SERVER_URL = "https://sales.contactsapp.example/live";
        public const string DEFAULT_MAINTENANCE_URL = "https://www.contactsapp.example/crm/maintenance.xml";

        public Constants() { }
    }
}
