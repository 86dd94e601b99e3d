/*
 * Holds one phone number of a person and converts device contact phones into it. Device phone
 * types are mapped to the app's type titles, whose ids come from the "Phone" code list in
 * App.GeneralDatabase.
 */
using ContactsPhone.Abstractions;
using Newtonsoft.Json;
using Plugin.JmContacts.DTOs;
using Plugin.SimpleLogger;

namespace ContactsPhone.DTO
{
    public class PersonPhone
    {
        public long? Id { get; set; }
        public long? OwnerId { get; set; }

        public long? DeviceLocalId { get; set; }

        public long? PhoneTypeId { get; set; }
        public string PhoneType { get; set; }
        public string PhoneNumber { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Mobile maps to "Cell"; Fax, Home and Work keep their names; every other device type
        /// falls back to "Primary".
        /// </summary>
        public static string DevicePhoneTypeToCustomPhoneType(PhoneType dpt)
        {
            if (dpt == Plugin.JmContacts.DTOs.PhoneType.Mobile)
            {
                return "Cell";
            }

            if (dpt == Plugin.JmContacts.DTOs.PhoneType.Fax)
            {
                return "Fax";
            }

            if (dpt == Plugin.JmContacts.DTOs.PhoneType.Home)
            {
                return "Home";
            }

            if (dpt == Plugin.JmContacts.DTOs.PhoneType.Work)
            {
                return "Work";
            }

            return "Primary";
        }

        public static PersonPhone LoadFromDeviceContact(Phone dp, bool isFirst)
        {
            string pt = "";
            // The first phone is typed "Primary" whatever its device type; later phones are
            // mapped, so a second Mobile number becomes "Cell".
            if (isFirst)
            {
                pt = "Primary";
            }
            else
            {
                pt = DevicePhoneTypeToCustomPhoneType(dp.PhoneType.Value);
            }

            var res = new PersonPhone
            {
                IsActive = true,
                PhoneNumber = dp.Number.Value,
                PhoneType = pt,
                PhoneTypeId = App.GeneralDatabase.GetCodelistItemIdByTitle("Phone", pt)
            };
            return res;
        }
    }
}
