/*
 * Builds a list row for one synced history event. It derives an image file name and a formatted
 * date, and keeps the source DTO on the row.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using System;

namespace ContactsPhone.DTO
{
    public class ContactCommunicationHistoryDisplay
    {
        public string MediumImage { get; set; }
        public string EventDateTime { get; set; }
        public string UserName { get; set; }
        public string Note { get; set; }
        public ContactCommunicationHistory SyncedEvent { get; set; }
        public DAL.Tables.CalendarEvent CachedEvent { get; set; }

        /// <summary>
        /// Load a ListView item display container entity from a synced history event
        /// </summary>
        public static ContactCommunicationHistoryDisplay LoadFromDTO(ContactCommunicationHistory evt)
        {
            // The image name is TypeName lowercased plus .png, so "Call" becomes call.png. The ISO
            // date is parsed and then formatted. CachedEvent stays null because the row is built
            // from a synced DTO, not a local table entity.
            return new ContactCommunicationHistoryDisplay
            {
                MediumImage = $"{evt.TypeName.ToLower()}.png",
                EventDateTime = Utilities.DateTimeToSlashed_YYYYMMDDHHMM(Utilities.ConvertIsoDateTimeToDateTime(evt.ContactDateTimeIso)),
                UserName = evt.User,
                Note = evt.Note,
                SyncedEvent = evt,
                CachedEvent = null
            };
        }
    }
}
