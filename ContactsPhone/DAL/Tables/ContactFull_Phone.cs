/*
 * Holds one phone row for a contact and maps it to and from PersonPhone, resolving the phone type
 * title to a codelist id when saving.
 */
using ContactsPhone.Abstractions;
using ContactsPhone.DTO;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class ContactFull_Phone : SyncedObject
    {
        public long ParentId { get; set; }
        public string PhoneNumber { get; set; }
        public string PhoneType { get; set; }
        /// <summary>
        /// Sends ServerId as Id and LocalId as DeviceLocalId; IsActive becomes true only when the
        /// stored integer is exactly 1.
        /// </summary>
        public PersonPhone SaveToDTO(long? contactId)
        {
            long? phoneTypeId = App.GeneralDatabase.GetCodelistItemIdByTitle("Phone", PhoneType);
            var objectToSave = new PersonPhone()
            {
                Id = ServerId,
                IsActive = IsActive == 1,
                OwnerId = contactId,
                PhoneNumber = PhoneNumber,
                PhoneType = PhoneType,
                PhoneTypeId = phoneTypeId,
                DeviceLocalId = LocalId,
            };
            return objectToSave;
        }
        /// <summary>
        /// Produces a clean row with IsDirty 0 and IsActive as 1 or 0, leaving ParentId and LocalId
        /// unset.
        /// </summary>
        public static ContactFull_Phone LoadFromDTO( PersonPhone serverPhone)
        {
            var phoneObj = new ContactFull_Phone()
            {
                IsActive = serverPhone.IsActive ? 1 : 0,
                IsDirty = 0,
                PhoneNumber = serverPhone.PhoneNumber,
                PhoneType = serverPhone.PhoneType,
                ServerId = serverPhone.Id,
            };
            return phoneObj;
        }
    }
}
