using Plugin.JmContacts.DTOs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.JmContacts.Abstractions
{
    /// <summary>
    /// Contacts and groups are addressed by device id strings throughout; account name and type
    /// pick the sync account a group goes in.
    /// </summary>
    public interface IJmContacts
    {
        /// <summary>
        /// Export - allows the caller to export the contacts
        /// </summary>
        /// <returns></returns>
        Task<string> Export();

        /// <summary>
        /// InsertContact - allows the caller to insert a contact using a defined Contact object as the source for the contact
        /// </summary>
        /// <param name="contact">Contact - the source containing properties and data items for the contact to be inserted</param>
        void InsertContact(Contact contact);

        /// <summary>
        /// DeleteContact - allows the caller to delete a contact by specifying the deviceId as the source to delete
        /// </summary>
        /// <param name="contactId">string - deviceId for the contact record to be delete from the device</param>
        void DeleteContact(string contactId);
      
        /// <summary>
        /// UpdateContact - allows the caller to update an existing contact with updated data from a Contact thats passed in as the source
        /// </summary>
        /// <param name="contact">Contact - the updated data to used to replace the existing contact on the device</param>
		void UpdateContact(Contact contact);

        /// <summary>
        /// AddContactToGroup - allows the caller to add a contact to given group.  Both the device Ids are needed as source
        /// </summary>
        /// <param name="rawContactId">string - deviceId for the contact record to be used</param>
        /// <param name="groupId">string - deviceId that specifies the group the contact should belong to</param>
        void AddContactToGroup(string rawContactId, string groupId);

        /// <summary>
        /// RemoveContactFromGroup - allows the caller to remove the given contactId from the gvien groupId
        /// </summary>
        /// <param name="rawContactId">string - deviceId for the contact record to be used</param>
        /// <param name="groupId">string - deviceId for the group the contact should be removed from</param>
        void RemoveContactFromGroup(string rawContactId, string groupId);

        /// <summary>
        /// GetContacts - allows the caller to get one or more contacts from the device given the optional paramaters for groupIdOnly and/or ContactId.
        /// If both are empty, it will return all the contacts for all the groups on the device.  Also accepts a flag whether to populate the details of the contacts
        /// when getting the specified contacts.  If false, only the contactId and accountinfo are returned.
        /// </summary>
        /// <param name="rawContactId">string - OPTIONAL deviceId for the contact record to be used</param>
        /// <param name="populateMetaData">bool - OPTIONAL - value that represents whether to set all the metadata values for the contact.</param>
        /// <param name="groupIdOnly">string - OPTIONAL - deviceId for the group the contact should be fetched from</param>
        Task<List<Contact>> GetContacts(string rawContactId = null, bool populateMetaData = true, string groupIdOnly = "");

        /// <summary>
        /// GetGroups - allows the caller to get a list of groups from the device
        /// </summary>
        Task<List<Group>> GetGroups();

        /// <summary>
        /// CreateGroup - allows the caller to create a brand new group given the required paramters
        /// </summary>
        /// <param name="groupName">string - name of the group to be created</param>
        /// <param name="accountName">string - name of the account that the group should get placed into (device or related to some account name for sycing purposes)</param>
        /// <param name="accountType">string - type of the account that the group should get placed into (e.g. TYPE_LOCAL, TYPE_SIM, TYPE_FACEBOOK, TYPE_GOOGLE, etc.)</param>
        Task<int> CreateGroup(string groupName, string accountName, string accountType);

        /// <summary>
        /// UpdateGroup - allows a caller to update an existing group given a set of updated group properties in a Group object
        /// </summary>
        /// <param name="theGrup">Group - a group object that contains the updated properties to set in the device's existing group matching the same GroupId</param>
        void UpdateGroup(Group theGrup);

        /// <summary>
        /// DeleteGroup - allows a caller to specify a group to be deleted on the device
        /// </summary>
        /// <param name="groupId">string - group Id that specifies the group to be deleted.</param>
        void DeleteGroup(string groupId);

        /// <summary>
        /// GetAccounts - allows the caller to get a list of accounts on the device
        /// </summary>
        List<Account> GetAccounts();
    }
}
