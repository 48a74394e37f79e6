/*
 * Describes one copy event as a property bag derived from KSEntity. It records where the source
 * sits (Section, Section_Id, Package_Id), where it goes (Target, Target_Section, Location) and
 * which content to copy through the Copy_* flags, along with audit user, date and version fields
 * and processing state. Nothing here checks or links these values, so consumers must set and read
 * them consistently.
 */
using System;

namespace MitaVel
{
    public class CopyFile : KSEntity
    {
        public string ApplicationName { get; set; }
        public bool Complete { get; set; }
        public int Status { get; set; }
        public string Description { get; set; }
        public int Section { get; set; }
        public int Section_Id { get; set; }
        public int Target { get; set; }
        public int Target_Section { get; set; }
        public int Package_Id { get; set; }
        public string Location { get; set; }
        public bool Copy_Reports { get; set; }
        public bool Copy_Files { get; set; }
        public bool Copy_Webcast { get; set; }
        public int WebcasterId { get; set; }
        public bool Overwrite { get; set; }
        public string Changed_User { get; set; }
        public DateTime Changed_Date { get; set; }
        public DateTime Created_Date { get; set; }
        public string Created_User { get; set; }
        public string Changed_Version { get; set; }
        public string Created_Version { get; set; }
        public string Copy_Type { get; set; }
        public KS_Application Application { get; set; }
        public bool IsWebcaster { get; set; }

        /// <summary>
        /// These flags, EventDescription and the SendAttempts counter carry processing state rather
        /// than copy settings, and they stay false, null or zero until a caller sets them.
        /// </summary>
        public bool IsReadyforDelete { get; set; }
        public bool IsBinary { get; set; }
        public bool Processed { get; set; }
        public bool ReadyToProcess { get; set; }
        public string EventDescription { get; set; }
        public int SendAttempts { get; set; }
    }
}
