/*
 * Holds one report server entry keyed by Ukey and EPak_Id, with two server URLs, an active flag,
 * user name, password, domain, description and notes.
 */
namespace MitaVel
{
    public class KSReportServerDetails : KSEntity
    {
        public string Ukey { get; set; }
        public int EPak_Id { get; set; }
        public string Description { get; set; }

        public bool isActive { get; set; }
        public string ReportServerURL { get; set; }
        public string ReportServer2010URL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Notes { get; set; }
        public string Domain { get; set; }

    }
}
