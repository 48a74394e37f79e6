// Stand-in for the SSRS ReportService2005 web-service proxy (the report server's catalog SOAP
// API; no report server can run here). Listing the catalog fails the way an unreachable server
// does.
using System.Net;

namespace ReportService2005
{
    public enum ItemTypeEnum
    {
        Unknown,
        Folder,
        Report,
        Resource,
        LinkedReport,
        DataSource,
        Model
    }

    public class CatalogItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public ItemTypeEnum Type { get; set; }
    }

    public class ReportingService2005
    {
        public string Url { get; set; }
        public ICredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }

        public CatalogItem[] ListChildren(string item, bool recursive)
        {
            throw new WebException("Unable to connect to the remote server " + Url, WebExceptionStatus.ConnectFailure);
        }
    }
}
