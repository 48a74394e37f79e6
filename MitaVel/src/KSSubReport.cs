namespace MitaVel
{
    /// <summary>
    /// This is a sub report.  These are attached to a master KS_Report.  Each KS_Report may have zero or more
    /// sub reports.
    /// </summary>
    public class KSSubReport
    {
        /// <summary>
        /// Plain data; Connection and ConnectionId are not kept in sync here.
        /// </summary>
        public int Id { get; set; }
        public int ReportId { get; set; }
        public string Name { get; set; }
        public int ConnectionId { get; set; }
        public ClientConnection Connection { get; set; }
    }
}
