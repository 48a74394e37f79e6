/*
 * Holds the settings for one report's database connection as plain strings: report and table
 * names, server, database, table location, DLL name and description, database type and login.
 */
namespace MitaVel
{
    public class CrystalReportConnection : KSEntity
    {
        public string ReportName { get; set; }
        public string TableName { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string TableLocation { get; set; }
        public string DLLName { get; set; }
        public string DLLDescription { get; set; }
        public string DatabaseType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
