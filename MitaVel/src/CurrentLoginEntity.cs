/*
 * Describes one login session as exchanged in JSON: user ids and descriptions, computer, program,
 * platform, OS version, login date, authentication token and an expiry flag.
 */
using Newtonsoft.Json;
using System;

namespace MitaVel
{
    public class CurrentLoginEntity : KSEntity
    {
        [JsonProperty("userNameId")]
        public string UserNameId { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("computerDescription")]
        public string ComputerDescription { get; set; }

        [JsonProperty("userNameDescription")]
        public string UserNameDescription { get; set; }

        [JsonProperty("program")]
        public string Program { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }

        [JsonProperty("loginDate")]
        public DateTime LoginDate { get; set; }

        [JsonProperty("authenticationToken")]
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// IsLoginExpired is stored as given; nothing here derives it from LoginDate or
        /// CurrentDate.
        /// </summary>
        [JsonProperty("isLoginExpired")]
        public bool IsLoginExpired { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Json.NET uses the name CurrentDate.
        /// </summary>
        public DateTime CurrentDate { get; set; }
    }
}
