/*
 * Holds one report attachment record as plain settable properties: a report (Report_ID,
 * ReportName, ReportStatus) and its FileName, tied to a package, section and webcaster identifier,
 * with no behavior of its own.
 */
namespace MitaVel
{
    /// <summary>
    /// DEPRECTAED use KSReportDetails instead.
    /// </summary>
    public class Attachment : KSEntity
    {
        public string Ukey { get; set; }
        public int EPAK_ID { get; set; }
        public int Package_ID { get; set; }
        public int Section { get; set; }
        public int Section_ID { get; set; }
        public int Report_ID { get; set; }
        public string ReportName { get; set; }
        public int ReportStatus { get; set; }
        public int WebcasterId { get; set; }
        public string FileName { get; set; }
    }
}
