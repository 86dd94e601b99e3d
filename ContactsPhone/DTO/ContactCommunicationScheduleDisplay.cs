/*
 * Builds a list row for one synced schedule event. It formats the event's date, picks an image by
 * medium and keeps the source DTO on the row.
 */
using ContactsPhone.Classes;
using ContactsPhone.DAL.Tables;
using System;

namespace ContactsPhone.DTO
{
    public class ContactCommunicationScheduleDisplay
    {
        public string ScheduleDateTime { get; set; }
        public string MediumImage { get; set; }
        public string UserName { get; set; }
        public string ReocurrenceName { get; set; }
        public ContactCommunicationSchedule SyncedEvent { get; set; }
        public DAL.Tables.CalendarEvent CachedEvent { get; set; }

        /// <summary>
        /// Load a ListView item display container entity from a synced schedule event
        /// </summary>
        public static ContactCommunicationScheduleDisplay LoadFromDTO(ContactCommunicationSchedule evt)
        {
            // The image comes from MediumName, not TypeName; TypeName fills ReocurrenceName
            // instead. A MediumName of "Email" gives email.png. CachedEvent stays null because the
            // row is built from a synced DTO.
            return new ContactCommunicationScheduleDisplay
            {
                ScheduleDateTime = Utilities.DateTimeToSlashed_YYYYMMDDHHMM(Utilities.ConvertIsoDateTimeToDateTime(evt.ScheduleDateTimeIso)),
                UserName = evt.User,
                ReocurrenceName = evt.TypeName,
                MediumImage = $"{evt.MediumName.ToLower()}.png",
                SyncedEvent = evt,
                CachedEvent = null
            };
        }
    }
}
