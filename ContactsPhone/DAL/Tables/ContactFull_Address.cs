/*
 * Holds one address row for a contact and converts it to and from the PersonAddress transfer
 * object. SaveToDTO looks up codelist ids for the address type and state titles and maps the local
 * fields, while LoadFromDTO builds a clean row from server data.
 */
using ContactsPhone.Abstractions;
using ContactsPhone.DTO;
using SQLite;

namespace ContactsPhone.DAL.Tables
{
    public class ContactFull_Address : SyncedObject
    {
        /// <summary>
        /// Links the row to its parent contact; LoadFromDTO leaves it at 0, so it has to be set
        /// elsewhere.
        /// </summary>
        public long ParentId { get; set; }
        [MaxLength(255)]
        public string Street { get; set; }
        [MaxLength(255)]
        public string City { get; set; }
        [MaxLength(15)]
        public string ZipCode { get; set; }
        [MaxLength(255)]
        public string State { get; set; }
        public string AddressType { get; set; }
        public float? Latitude { get; set; }
        public float? Longitude { get; set; }
        /// <summary>
        /// Id carries ServerId and DeviceLocalId carries LocalId, and the integer IsActive flag
        /// becomes a bool that is true only when it equals 1.
        /// </summary>
        public PersonAddress SaveToDTO( long? contactId)
        {
            long? addressTypeId = App.GeneralDatabase.GetCodelistItemIdByTitle("Address", AddressType);
            long? stateId = App.GeneralDatabase.GetCodelistItemIdByTitle("State", State);
            var objToSave = new PersonAddress()
            {
                Id = ServerId,
                AddressType = AddressType,
                AddressTypeId = addressTypeId,
                City = City,
                IsActive = this.IsActive == 1,
                OwnerId = contactId,
                State = this.State,
                StateId = stateId,
                Street = Street,
                ZipCode = ZipCode,
                DeviceLocalId = LocalId,
                Latitude = Latitude,
                Longitude = Longitude,
            };
            return objToSave;
        }
        /// <summary>
        /// Marks the row clean with IsDirty 0 and maps the bool IsActive to 1 or 0; LocalId and
        /// ParentId are not set here.
        /// </summary>
        public static ContactFull_Address LoadFromDTO( PersonAddress sa)
        {
            var addressObj = new ContactFull_Address()
            {
                AddressType = sa.AddressType,
                City = sa.City,
                IsActive = sa.IsActive ? 1 : 0,
                IsDirty = 0,
                ServerId = sa.Id,
                State = sa.State,
                Street = sa.Street,
                ZipCode = sa.ZipCode,
                Latitude = sa.Latitude,
                Longitude = sa.Longitude
            };
            return addressObj;
        }
    }
}
