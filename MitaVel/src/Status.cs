namespace MitaVel
{
    using System;
    using Newtonsoft.Json;


    /// <summary>
    /// The status report for one module on one server. The JSON names are the wire format, so
    /// renaming them breaks clients.
    /// </summary>
    public class Status : KSEntity
    {
        /// <summary>
        /// This value together with "module" identifies a report.
        /// </summary>
        [JsonProperty("serverId")]
        public Int32 ServerId { get; set; }

        [JsonProperty("module")]
        public String Name { get; set; }

        [JsonProperty("status")]
        public String Current { get; set; }

        [JsonProperty("computerName")]
        public String ComputerName { get; set; }

        [JsonProperty("userName")]
        public String Username { get; set; }

        [JsonProperty("platform")]
        public String OSPlatform { get; set; }

        [JsonProperty("version")]
        public String OSVersion { get; set; }

        [JsonProperty("description")]
        public String Description { get; set; }

        /// <summary>
        /// Value to order modules in status display
        /// </summary>
        [JsonProperty("displayOrder")]
        public Int32 DisplayOrder { get; set; }

        /// <summary>
        /// If any errors occurred, display the error message
        /// </summary>
        [JsonProperty("errorMessage")]
        public String ErrorMessage { get; set; }

        /// <summary>
        /// Message string including module start/stop restriction times.
        /// </summary>
        [JsonProperty("moduleDisableStatus")]
        public String ModuleDisableStatus { get; set; }


    }
}
