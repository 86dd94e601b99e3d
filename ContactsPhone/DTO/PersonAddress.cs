/*
 * Holds one postal address of a person and builds it from a device contact address. The conversion
 * looks up code-list ids through App.GeneralDatabase, so that database must be ready before
 * LoadFromDeviceContact runs.
 */
using ContactsPhone.Abstractions;
using Newtonsoft.Json;
using Plugin.JmContacts.DTOs;
using Plugin.SimpleLogger;

namespace ContactsPhone.DTO
{
    public class PersonAddress
    {
        public long? Id { get; set; }
        public long? OwnerId { get; set; }

        public string Street { get; set; }
        public string City { get; set; }
        public long? StateId { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }

        public long? AddressTypeId { get; set; }
        public string AddressType { get; set; }

        public long? DeviceLocalId { get; set; }

        public bool IsActive { get; set; }

        public float? Latitude { get; set; }
        public float? Longitude { get; set; }

        public static PersonAddress LoadFromDeviceContact(PostalAddress da)
        {
            long? stateId = null;
            // The device address's Country value is used as the state title; when no "State"
            // code-list item matches it, State becomes "" and StateId stays null.
            var state = da.Country.Value;
            if (!string.IsNullOrEmpty(state))
            {
                stateId = App.GeneralDatabase.GetCodelistItemIdByTitle("State", state);
            }

            if (!stateId.HasValue)
            {
                state = "";
            }

            // Each imported address is typed "Billing" and marked active, while Id, OwnerId,
            // DeviceLocalId and the coordinates stay null.
            var res = new PersonAddress
            {
                AddressType = "Billing",
                AddressTypeId = App.GeneralDatabase.GetCodelistItemIdByTitle("Address", "Billing"),
                City = da.City.Value,
                IsActive = true,
                State = state,
                StateId = stateId,
                Street = da.Street.Value,
                ZipCode = da.Postcode.Value
            };
            return res;
        }
    }
}
