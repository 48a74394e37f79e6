/*
 * Base definition shared by reports and charts. It links a report to an application and a
 * connection and records the report's type and output format. Two setters keep derived strings in
 * step: ReportType refreshes ReportTypeString, and OutputFormat refreshes ReportNameExtension.
 * Because this happens only when a setter runs, a fresh instance has zero-valued enums but an
 * empty ReportTypeString and a null extension.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class KSReportDefinitionBase : KSEntity
    {
        /// <summary>
        /// Creates the application up front so Application is non-null on a new definition; the
        /// KS_Application constructor in turn builds a connection and six section nodes.
        /// </summary>
        public KSReportDefinitionBase()
        {
            Application = new KS_Application();
        }

        /// <summary>
        /// Defaults to "" rather than null on a new definition.
        /// </summary>
        public string Connections { get; set; } = string.Empty;

        public string Ukey { get; set; }
        public int EPak_Id { get; set; }

        public int OutlineId { get; set; }

        public int OutlineOwnerId { get; set; }

        public enum ReportTypes
        {
            Crystal = 0,
            Chart = 1,
            SSRS = 2,
            /// <summary>
            /// The aliases share the numbers of Crystal and Chart, so assigning Reports or
            /// CrystalReport behaves exactly like Crystal and yields "Crystal" in the setter below.
            /// </summary>
            Reports = Crystal,
            CrystalReport = Crystal,
            Charts = Chart
        }

        private ReportTypes _reportType;

        [JsonProperty("reportType")]
        public ReportTypes ReportType
        {
            get
            {
                return _reportType;
            }
            set
            {
                _reportType = value;
                // Only the three distinct values are handled. A number cast to ReportTypes that
                // matches none of them, such as 5, is stored in the field but leaves
                // ReportTypeString at its previous value.
                switch (_reportType)
                {
                    case ReportTypes.Crystal:
                        ReportTypeString = "Crystal";
                        break;
                    case ReportTypes.Chart:
                        ReportTypeString = "Chart";
                        break;

                    case ReportTypes.SSRS:
                        ReportTypeString = "SSRS";
                        break;
                }
            }
        }

        /// <summary>
        /// Serialized beside reportType, so a payload that also carries reportTypeString can
        /// replace the string the ReportType setter produced, depending on which key Json.NET reads
        /// last.
        /// </summary>
        [JsonProperty("reportTypeString")]
        public string ReportTypeString { get; set; } = "";
        // Chart
        // Crystal
        // SSRS


        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("application")]
        public KS_Application Application { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Json.NET uses its C# name. A direct assignment
        /// replaces the derived value until OutputFormat is set again.
        /// </summary>
        public string ReportNameExtension { get; set; }
        // File extension set depending on the selected output format

        public enum ReportFormatEnum
        {
            /// <summary>
            /// Members carry explicit, non-contiguous numbers. Without a string enum converter,
            /// Json.NET writes OutputFormat as these numbers, so renumbering a member changes the
            /// JSON it writes and reads.
            /// </summary>
            WORD = 0,
            TEXT = 2,
            EXCEL = 3,
            IMAGE = 6,
            MHTML = 7,
            RTF = 15,
            HTML1 = 22,     //html 1
            HTML2 = 21,     //html 2
            HTML3 = 20,     //html3
            EXCEL1 = 26,
            EXCEL2 = 25,
            EXCEL3 = 24,
            EXCEL4 = 23,
            XLSX = 27,
            EXCELOPENXML = 28,
            CSV_PIPE = 43, // uses pipe (|) for field delimite
            CSV_DEFAULT = 44, // uses comma(,) for field delimite
            CSV = 30,      // uses both     
            TAB = 31,
            PDF = 33,
            RPT = 34,
            XML = 35,
            DOC = 36,
            // charts
            PNG = 40,
            JPG = 41,
            SVG = 42,
        }

        private ReportFormatEnum _outputFormat;

        [JsonProperty("outputFormat")]
        public ReportFormatEnum OutputFormat
        {
            get
            {
                return _outputFormat;
            }
            set
            {
                _outputFormat = value;
                // Groups the format variants by extension. For example, EXCEL2 (25) falls into the
                // Excel block and gives ".xls", while XLSX (27) gives ".xlsx". An undefined number
                // cast to ReportFormatEnum matches no case and keeps the previous extension.
                switch (_outputFormat)
                {
                    case ReportFormatEnum.CSV:
                    case ReportFormatEnum.CSV_PIPE:
                    case ReportFormatEnum.CSV_DEFAULT:
                        ReportNameExtension = ".csv";
                        break;
                    case ReportFormatEnum.WORD:
                    case ReportFormatEnum.DOC:
                        ReportNameExtension = ".doc";
                        break;
                    case ReportFormatEnum.EXCEL:
                    case ReportFormatEnum.EXCEL1:
                    case ReportFormatEnum.EXCEL2:
                    case ReportFormatEnum.EXCEL3:
                    case ReportFormatEnum.EXCEL4:
                        ReportNameExtension = ".xls";
                        break;
                    case ReportFormatEnum.XLSX:
                    case ReportFormatEnum.EXCELOPENXML:
                        ReportNameExtension = ".xlsx";
                        break;
                    case ReportFormatEnum.HTML1:
                    case ReportFormatEnum.HTML2:
                    case ReportFormatEnum.HTML3:
                        ReportNameExtension = ".html";
                        break;
                    case ReportFormatEnum.MHTML:
                        ReportNameExtension = ".mhtml";
                        break;
                    case ReportFormatEnum.PDF:
                        ReportNameExtension = ".pdf";
                        break;
                    case ReportFormatEnum.RPT:
                        ReportNameExtension = ".rpt";
                        break;
                    case ReportFormatEnum.RTF:
                        ReportNameExtension = ".rtf";
                        break;
                    case ReportFormatEnum.TAB:
                        ReportNameExtension = ".tab";
                        break;
                    case ReportFormatEnum.TEXT:
                        ReportNameExtension = ".txt";
                        break;
                    case ReportFormatEnum.XML:
                        ReportNameExtension = ".xml";
                        break;
                    case ReportFormatEnum.IMAGE:
                        ReportNameExtension = ".tif";
                        break;
                    case ReportFormatEnum.JPG:
                        ReportNameExtension = ".jpg";
                        break;
                    case ReportFormatEnum.PNG:
                        ReportNameExtension = ".png";
                        break;
                    case ReportFormatEnum.SVG:
                        ReportNameExtension = ".svg";
                        break;
                }
            }
        }

        [JsonProperty("fileSpec")]
        public string FileSpec { get; set; }

        [JsonProperty("outputFileName")]
        public string PrintFileName { get; set; }

        //SmartConnect variables
        public int DatabaseType { get; set; }

        /// <summary>
        /// Stored as its own int and not linked to Application.ConnectionId.
        /// </summary>
        [JsonProperty("connectionId")]
        public int ConnectionId { get; set; }

        [JsonProperty("keepReportConnection")]
        public bool KeepReportConnection { get; set; }
    }
}
