/*
 * JSON payload describing an event to test. It carries the active flag, description, lookup,
 * priority, schedule and holiday flags with the schedule type, recordset and reset flags, and the
 * application and unique-key settings, plus user and version strings.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class KSTestEvent : KSEntity
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("lookup")]
        public string Lookup { get; set; }

        [JsonProperty("priority")]
        public int Priority { get; set; }

        [JsonProperty("reportSchedule")]
        public bool ReportSchedule { get; set; }        

        [JsonProperty("holidays")]
        public bool Holidays { get; set; }        

        [JsonProperty("scheduleType")]
        public int ScheduleType { get; set; }

        [JsonProperty("recordset")]
        public bool Recordset { get; set; }

        [JsonProperty("reset")]
        public bool Reset { get; set; }

        [JsonProperty("application")]
        public string Application { get; set; }

        /// <summary>
        /// UniqueType and UniqueColumn are independent values; nothing here checks that a column is
        /// given when a type is set.
        /// </summary>
        [JsonProperty("uniqueType")]
        public int UniqueType{ get; set; }

        [JsonProperty("uniqueColumn")]
        public string UniqueColumn { get; set; }

        [JsonProperty("ksuser")]
        public string Ksuser { get; set; }

        [JsonProperty("ksversion")]
        public string Ksversion { get; set; }

    }
}
