/*
 * Maps one calendar entry from the server's JSON. It keeps start and end as ISO strings and adds a
 * parsed DateTime view and a schedule flag, which Newtonsoft skips when serializing.
 */
using ContactsPhone.Classes;
using Newtonsoft.Json;
using System;

namespace ContactsPhone.DTO
{                 
    public class CalendarEvent
    {
        public long? history_id { get; set; }
        public long? schedule_id { get; set; }
        public long? medium_id { get; set; }
        public string schedule_desc { get; set; }
        public long? contact_id { get; set; }
        public string title { get; set; }
        public string schedule_reoccurrence { get; set; }
        public long? schedule_reoccurrence_id { get; set; }
        public string communication_medium { get; set; }

        /// <summary>
        /// Parsed again from start on every read through Utilities.ConvertIsoDateTimeToDateTime.
        /// JsonIgnore keeps it out of the JSON, so only the string round-trips.
        /// </summary>
        [JsonIgnore]
        public DateTime startDate => Utilities.ConvertIsoDateTimeToDateTime(start);
        public string start { get; set; }

        [JsonIgnore]
        public DateTime endDate => Utilities.ConvertIsoDateTimeToDateTime(end);
        public string end { get; set; }
        public string remarks { get; set; }
        public long communicator_id { get; set; }
        public string communicator_name { get; set; }
        public string organization_name { get; set; }
        public string event_type { get; set; }
        public string record_type { get; set; }
        public bool allDay { get; set; }
        public string className { get; set; }

        /// <summary>
        /// Compares after ToLower, so an event_type of "Schedule" or "SCHEDULE" both give true, and
        /// any other value gives false.
        /// </summary>
        [JsonIgnore]
        public bool isSchedule => event_type.ToLower() == "schedule";
    }
}
