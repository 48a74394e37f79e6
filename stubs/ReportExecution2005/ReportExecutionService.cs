// Stand-in for the SSRS ReportExecution2005 web-service proxy (the report server's SOAP API; no
// report server can run here). The types SSRSReportExecutor uses exist; every call that would go
// to the server fails the way an unreachable server does.
using System.Net;

namespace ReportExecution2005
{
    public enum ParameterTypeEnum
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String
    }

    public class ValidValue
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class ReportParameter
    {
        public string Name { get; set; }
        public ParameterTypeEnum Type { get; set; }
        public bool PromptUser { get; set; }
        public string Prompt { get; set; }
        public ValidValue[] ValidValues { get; set; }
        public string[] DefaultValues { get; set; }
    }

    public class ParameterValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }
    }

    public class DataSourceCredentials
    {
        public string DataSourceName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class Warning
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string Message { get; set; }
    }

    public class ExecutionHeader
    {
        public string ExecutionID { get; set; }
    }

    public class ExecutionInfo
    {
        public string ExecutionID { get; set; }
        public bool CredentialsRequired { get; set; }
        public ReportParameter[] Parameters { get; set; }
    }

    public class ReportExecutionService
    {
        public string Url { get; set; }
        public ICredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }
        public int Timeout { get; set; } = 100000;
        public ExecutionHeader ExecutionHeaderValue { get; set; }

        public ExecutionInfo LoadReport(string report, string historyID)
        {
            throw Unreachable();
        }

        public ExecutionInfo SetExecutionParameters(ParameterValue[] parameters, string parameterLanguage)
        {
            throw Unreachable();
        }

        public ExecutionInfo SetExecutionCredentials(DataSourceCredentials[] credentials)
        {
            throw Unreachable();
        }

        public byte[] Render(string format, string deviceInfo, out string extension, out string encoding, out string mimeType, out Warning[] warnings, out string[] streamIds)
        {
            throw Unreachable();
        }

        /// <summary>
        /// Thrown at once without contacting Url; the real proxy sends the SOAP request and fails
        /// this way only when the server cannot be reached.
        /// </summary>
        private WebException Unreachable()
        {
            return new WebException("Unable to connect to the remote server " + Url, WebExceptionStatus.ConnectFailure);
        }
    }
}
