/*
 * Carries the outcome of one report generation: error and message strings, a completion flag,
 * application and event descriptions, and the names, type and file paths of the report produced.
 */
namespace MitaVel
{
    public class KSReportGeneration : KSEntity
    {
        public string Error { get; set; }
        public string ErrorMessage { get; set; }
        public string Application { get; set; }

        public string EventDescription { get; set; }
        public string ReportDescription { get; set; }
        public string ReportFile { get; set; }
        public string ReportName { get; set; }
        public bool Complete { get; set; }
        public string ReportType { get; set; }
        public string OutputFilename { get; set; }
        public string SourceId { get; set; }

    }
}
