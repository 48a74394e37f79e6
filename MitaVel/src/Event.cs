/*
 * Describes one queued or scheduled event: its priority, status, send attempts, owning connection
 * and section, with JSON names on most fields. ApplicationID is read through EventDefinition, and
 * IsTestRecord is derived from Triggered.
 */
using Newtonsoft.Json;
using System;

namespace MitaVel
{
    public class Event
    {
        public int ID { get; set; }
        [JsonProperty("isNew")]
        public bool IsNew { get; set; }
        [JsonProperty("priority")]
        public int Priority { get; set; }
        [JsonProperty("complete")]
        public bool Complete { get; set; }
        [JsonProperty("attempts")]
        public int SendAttempts { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("runTime")]
        public int Runtime { get; set; }

        [JsonProperty("scheduledType")]
        public int ScheduledType { get; set; }

        [JsonProperty("triggered")]
        public int Triggered { get; set; }

        [JsonProperty("section")]
        public int Section { get; set; }

        [JsonProperty("sectionId")]
        public int SectionID { get; set; }

        [JsonProperty("connectionId")]
        public int Connection_Id { get; set; }

        public int PackageID { get; set; }

        public KS_Application Application { get; set; }

        public Package AppEventPackage { get; set; }

        [JsonProperty("uniqueColumn")]
        public string UniqueColumn { get; set; }

        [JsonProperty("uniqueType")]
        public int UniqueType { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        public EventDefinition EventDefinition { get; set; }

        /// <summary>
        /// Returns 0 when no EventDefinition is attached, so a 0 here cannot tell a missing
        /// definition from a stored application id of 0.
        /// </summary>
        public int ApplicationID
        {
            get
            {
                if (this.EventDefinition == null)
                {
                    return 0;
                }

                return this.EventDefinition.ApplicationID;
            }
        }

        public DateTime? Changed_DT { get; set; }

        public string Changed_User { get; set; }

        public DateTime? Created_DT { get; set; }

        /// <summary>
        /// Computed only from Triggered, with no stored flag of its own: true exactly when
        /// Triggered equals 99999.
        /// </summary>
        public bool IsTestRecord { get { return Triggered == 99999; } }

        public string Created_User { get; set; }

        public string Changed_Version { get; set; }

        public string Created_Version { get; set; }

        // Deprecated "IsComplete", now references the "Complete" column
        [Obsolete("IsComplete is deprecated, please use Complete instead.")]
        public bool IsComplete { get; set; }

        public bool IsReuse { get; set; }
    }
}
