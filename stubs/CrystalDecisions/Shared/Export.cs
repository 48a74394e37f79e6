// Stand-in for the export option types of CrystalDecisions.Shared (Crystal Reports runtime, not served):
// plain holders for the export settings KSCrystalReportExecutor chooses.
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        NoFormat,
        CrystalReport,
        WordForWindows,
        Excel,
        PortableDocFormat,
        HTML32,
        HTML40,
        ExcelRecord,
        EditableRTF,
        Text,
        CharacterSeparatedValues,
        TabSeperatedText,
        Xml,
        ExcelWorkbook
    }

    public enum ExportDestinationType
    {
        NoDestination,
        /// <summary>
        /// Only disk files are defined as a destination here, whereas the Crystal Reports enum also
        /// lists mail and folder destinations.
        /// </summary>
        DiskFile
    }

    public enum AreaSectionKind
    {
        /// <summary>
        /// WholeReport is the only kind here, whereas the Crystal Reports enum also names each
        /// report area, such as ReportHeader and Detail.
        /// </summary>
        WholeReport
    }

    public enum CsvExportMode
    {
        Standard
    }

    public enum CsvExportSectionsOption
    {
        Export,
        ExportIsolated,
        DoNotExport
    }

    public interface IFormatOptions
    {
    }

    public interface IDestinationOptions
    {
    }

    public class ExcelFormatOptions : IFormatOptions
    {
        public bool ExcelUseConstantColumnWidth { get; set; }
        public AreaSectionKind ExcelAreaType { get; set; }
        public bool ShowGridLines { get; set; }
    }

    public class CharacterSeparatedValuesFormatOptions : IFormatOptions
    {
        public string Delimiter { get; set; }
        public string SeparatorText { get; set; }
        public CsvExportMode ExportMode { get; set; }
        public CsvExportSectionsOption ReportSectionsOption { get; set; }
        public CsvExportSectionsOption GroupSectionsOption { get; set; }
    }

    public class DiskFileDestinationOptions : IDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class ExportOptions
    {
        public ExportDestinationType ExportDestinationType { get; set; }
        public ExportFormatType ExportFormatType { get; set; }
        public IDestinationOptions DestinationOptions { get; set; }
        public IFormatOptions FormatOptions { get; set; }
    }
}
