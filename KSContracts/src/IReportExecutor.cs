using MitaVel;

namespace KSContracts
{
    /// <summary>
    /// A report engine (Crystal, SSRS, charts): renders one pending report to its output file.
    /// </summary>
    public interface IReportExecutor
    {
        /// <summary>Loads, connects and renders the report; throws when the report cannot be produced.</summary>
        void CreateOutput(KSOutReport report);

        /// <summary>Writes an engine-specific report object to the report's output file.</summary>
        void RenderReport(KSOutReport report, object rpt);
    }
}
