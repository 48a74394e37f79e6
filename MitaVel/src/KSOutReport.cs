/*
 * Record of one queued report output: status, completion, section, package and report ids, print
 * file type and name, database type, application, report details, parameters, connection and send
 * attempts.
 */
using System;

namespace MitaVel
{
    public class KSOutReport : KSEntity
    {
        public bool IsComplete { get; set; }
        public Int32 Status { get; set; }
        public string Description { get; set; }
        public Int32 Section { get; set; }
        public Int32 Section_Id { get; set; }
        public Int32 Package_Id { get; set; }
        public Int32 Report_Id { get; set; }

        public Int32 PrintFileType { get; set; }
        public string PrintFileName { get; set; }
        public Int32 DatabaseType { get; set; }        
        public KS_Application Application { get; set; }
        public KSReportDetails ReportDetails { get; set; }
        public string ReportParameters { get; set; }

        public ClientConnection ReportConnection { get; set; }
        /// <summary>
        /// A plain counter; this class never increments it.
        /// </summary>
        public Int32 SendAttempts { get; set; }
    }
}
