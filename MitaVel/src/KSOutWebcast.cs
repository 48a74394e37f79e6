using Newtonsoft.Json;
using System;

namespace MitaVel
{
    /// <summary>
    /// This is the definition for an event of WebcastType. This is used to describe the entire event.  Information about
    /// the webcast location, target H-Webcast and S-Webcast as well as additional Notification 
    /// is all stored within this class.  The common folder for HTML files is in the KSWebcastDetails. (easily configurable)
    /// </summary>
    public class KSOutWebcast : KSEntity
    {
        [JsonProperty("complete")]
        public bool Complete { get; set; }

        /// <summary>
        /// Still serialized; readers should use Complete.
        /// </summary>
        [Obsolete("IsComplete is deprecated, please use Complete instead.")]
        public bool IsComplete { get; set; }
        public int Status { get; set; }
        public string Description { get; set; }
        public int Section { get; set; }
        public int Section_Id { get; set; }
        public int Package_Id { get; set; }
        public int Target_Section { get; set; }
        public int Target_Id { get; set; }
        public bool Webcast_File { get; set; }
        public bool Webcast_Reports { get; set; }
        public bool Webcast_Wait { get; set; }
        public string WebcastName { get; set; }
        public int Webcast_Id { get; set; }
        /// <summary>
        /// DateTime value type; an unset expiry is DateTime.MinValue. IsExpired is stored, not
        /// computed from it.
        /// </summary>
        public DateTime Expiry_Date { get; set; }
        public bool IsExpired { get; set; }
        public string BackgroundColor { get; set; }
        public KS_Application Application { get; set; }
        public string WebcasterReportURL { get; set; }
        public string WebcasterFileURL { get; set; }
        public int SendAttempts { get; set; }
        public bool ReadyToProcess { get; set; }
        public KSWebcastDetails WebcastDetails { get; set; }
        
        public bool ExistsInUser { get; set; }

        public bool ExistsInComputer { get; set; }

        /// <summary>
        /// 2000 unless the target exists among users, then 3000; ExistsInComputer is not consulted.
        /// </summary>
        public int GetTargetFTPSection()
        {
            if(ExistsInUser != true)
                return 2000;
            else
                return 3000;
        }

        /// <summary>
        /// Despite the name it returns nothing and sets WebcasterReportURL, replacing any earlier
        /// value.
        /// </summary>
        public void GetWebcastURL(string filename, string attachment)
        {
            string urlMarkUp = string.Empty;
            // The href is not quoted, so a filename with spaces cuts the link short; e.g.
            // "r.pdf","Report" gives <a href=r.pdf target=new>Report</a> plus a trailing space.
            urlMarkUp = urlMarkUp + "<a href=" + filename + " target=new>" + attachment + "</a> ";
            this.WebcasterReportURL = urlMarkUp;
        }

        public SubscriberUser User { get; set; }

        public SubscriberComputer Computer { get; set; }

        public Package WebCastPackage { get; set; }
        public string HTMLFileSpec { get; set; }

        /// <summary>
        /// Both checks are case-sensitive prefix tests on Publish_Location and ignore
        /// WebcastDetails.IsFTP; a null details object or location gives false.
        /// </summary>
        public bool IsFTP { get { return this.WebcastDetails != null &&  this.WebcastDetails.Publish_Location != null && this.WebcastDetails.Publish_Location.StartsWith("ftp:"); } }
        public bool IsSFTP { get { return this.WebcastDetails != null && this.WebcastDetails.Publish_Location != null && this.WebcastDetails.Publish_Location.StartsWith("sftp:"); } }
        public string HTMLFileSpecForSave { get; set; }

        // Not currently used, but is set if present in the originating request.
        public bool Copy_Reports { get;  set; }
        public bool Copy_Files { get; set; }
        public bool Copy_Webcast { get; set; }
    }
}
