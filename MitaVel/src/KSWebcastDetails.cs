/*
 * Holds a webcast publishing target: the stage and publish locations, HTML spec, FTP host and
 * login, notes and an active flag, with selected properties bound to camelCase JSON keys.
 * KSOutWebcast decides FTP or SFTP from the ftp: or sftp: prefix of Publish_Location,
 * independently of the IsFTP flag stored here.
 */
using Newtonsoft.Json;
using System;

namespace MitaVel
{
    public class KSWebcastDetails : KSEntity
    {
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("isActive")]
        public bool IsActive { get; set; }
        public string Stage_Location { get; set; }
        [JsonProperty("publishLocation")]
        public string Publish_Location { get; set; }
        [JsonProperty("htmlSpec")]
        public string HTML_Spec { get; set; }
        [JsonProperty("isFTP")]
        public bool IsFTP { get; set; }
        public string FTP_Host { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        [JsonProperty("notes")]
        public string Notes { get; set; }
        public DateTime Upsize_TS { get; set; }

        public bool CreateNeededFolders { get; set; }
    }
}
