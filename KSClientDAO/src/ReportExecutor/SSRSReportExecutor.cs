/*
 * Runs reports on a SQL Server Reporting Services server through its 2005 SOAP proxies and saves
 * the rendered bytes to a file. CreateOutput is the main path: it points an execution service at
 * the server, loads the report, takes the stored parameters and splits comma lists into repeated
 * values, sets them, then RenderReport renders in the configured format and ExportRequiredReport
 * writes the file. ReadReportParametersFromReport lists the prompted parameters a report declares,
 * and GetSSRSreports lists every report path in the catalog. The connection helpers choose between
 * the process's default credentials and a decrypted user name and password. The connection helpers
 * and ReadReportParametersFromReport log errors and carry on, while the other methods with
 * handlers rethrow.
 */
using System;
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;
using System.IO;
using System.Configuration;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace KSClientDAO.ReportExecutor
{
    public class SSRSReportExecutor : IReportExecutor
    {
        /// <summary>
        /// Class tag passed to every logger call so log lines can be traced back to this executor.
        /// </summary>
        protected readonly string _className;
        protected IKSLogger _logger;
        /// <summary>
        /// Data access for server records and stored parameters, created in the constructor with
        /// the same logger.
        /// </summary>
        ReportDAO _reportDAO;

        public SSRSReportExecutor(IKSLogger logger)
        {
            _className = "SSRSReportExecutor";
            _logger = logger;
            _reportDAO = new ReportDAO(logger);
        }

        /// <summary>
        /// Opens its own execution service and report execution, so callers such as CreateOutput
        /// can use it without disturbing their own loaded report. Any failure is logged and yields
        /// whatever parameters were collected so far, possibly an empty list.
        /// </summary>
        public List<KSReportParameter> ReadReportParametersFromReport(KSReportDetails repDet)
        {
            string _methodName = "ReadReportParametersFromReport";
            _logger.EntryMessage(_className, _methodName);
            List<KSReportParameter> repParams = new List<KSReportParameter>();
            try
            {
                _logger.Info(_className, _methodName, "Reading parameters");
                ReportExecution2005.ReportExecutionService rs = new ReportExecution2005.ReportExecutionService();
                ReportExecution2005.ExecutionInfo ei = new ReportExecution2005.ExecutionInfo();
                ReportExecution2005.ExecutionHeader eh = new ReportExecution2005.ExecutionHeader();

                // With no report path nothing is loaded and an empty list is returned.
                if (!string.IsNullOrEmpty(repDet.FileSpec))
                {
                    ConnectToReportExecutionService(repDet, rs);
                    eh.ExecutionID = ei.ExecutionID;
                    rs.ExecutionHeaderValue = eh;
                    // LoadReport returns the report's declared parameters, and the proxy stores
                    // the server's execution header on rs.
                    ei = rs.LoadReport(repDet.FileSpec, null);
                    foreach (ReportExecution2005.ReportParameter parameter in ei.Parameters)
                    {
                        // Only parameters the user is prompted for and that carry a prompt text
                        // are kept; hidden or internal parameters are dropped.
                        if (parameter != null && parameter.PromptUser == true && !string.IsNullOrEmpty(parameter.Prompt))
                        {
                            KSReportParameter repParam = new KSReportParameter();
                            repParam.Name = parameter.Name;
                            repParam.Value = parameter.ValidValues == null ? string.Empty : parameter.ValidValues.ToString();
                            // The type is kept both as its enum number and as its name;
                            // CreateOutput logs the name when matching stored parameters.
                            repParam.ParamType = (int)parameter.Type;
                            repParam.ParameterType = parameter.Type.ToString(); // code added for getting the parameter data type for multiple values implementation
                            repParam.Default = parameter.DefaultValues == null ? string.Empty : parameter.DefaultValues.ToString();
                            repParam.Prompt = parameter.Prompt != null ? parameter.Prompt : parameter.Name;
                            repParams.Add(repParam);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, _methodName, e);
            }
            _logger.ExitMessage(_className, _methodName);
            return repParams;
        }

        /// <summary>
        /// Lists the path of every report item on the server, searching the whole catalog from the
        /// root. Errors are rethrown without logging and nothing here logs entry or exit.
        /// </summary>
        public List<string> GetSSRSreports(KSReportDetails repDet)
        {
            List<string> reportPaths = new List<string>();
            
                
            try
            {
                ReportService2005.ReportingService2005 rs = new ReportService2005.ReportingService2005();
                // Replaces the server details with the first record fetched by the stored Id; an
                // empty result throws and is rethrown to the caller.
                repDet.ReportServerDetails = _reportDAO.GetReportServerDetails(repDet.ReportServerDetails.Id)[0];
                ConnectToReportService(repDet, rs);
                List<ReportService2005.CatalogItem> repPath = new List<ReportService2005.CatalogItem>();
                        
                // The true flag makes the listing recursive, so folders, data sources and reports
                // at every depth are returned before filtering.
                repPath.AddRange(rs.ListChildren("/", true));
                repPath.RemoveAll(item => item.Type != ReportService2005.ItemTypeEnum.Report);
                repPath.ForEach(report =>
                {
                    reportPaths.Add(report.Path);
                });
            }
            catch (Exception e)
            {
                throw e;
            }

            return reportPaths;
        }

        /// <summary>
        /// Prepares the catalog service proxy; it reads the ReportServiceEndpoint setting, while
        /// the execution helper reads ReportServerEndpoint. Errors are logged and swallowed,
        /// leaving rs with whatever was set before the failure.
        /// </summary>
        private void ConnectToReportService(KSReportDetails details, ReportService2005.ReportingService2005 rs)
        {
            string methodName = "ConnectToReportService";
            KSReportServerDetails reportServerDetails = details.ReportServerDetails;
            _logger.EntryMessage(_className, methodName);
            try
            {
                // A trailing slash is added only when missing, so a server URL ending in
                // "ReportServer" becomes "ReportServer/" and the endpoint setting is joined after
                // exactly one slash.
                string serverUrl = reportServerDetails.ReportServerURL.EndsWith("/") ? reportServerDetails.ReportServerURL : reportServerDetails.ReportServerURL + "/";
                rs.Url = serverUrl + ConfigurationManager.AppSettings["ReportServiceEndpoint"].ToString();
                _logger.Info(_className, methodName, "Report execution service URL: " + rs.Url);
                string userName = reportServerDetails.UserName;
                string password = AESCryption.DecryptStringAES(reportServerDetails.Password);
                _logger.Info(_className, methodName, "User name: " + userName + " ; Domain: " + reportServerDetails.Domain);
                // Default credentials, the identity of the running process, are used only when
                // both user name and password are empty; if just one is given, a NetworkCredential
                // is still built.
                if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
                {
                    rs.Credentials = CredentialCache.DefaultCredentials;
                   
                }
                else
                {
                    rs.Credentials = new NetworkCredential(userName, password, reportServerDetails.Domain);
                    // PreAuthenticate sends the credentials with the first request instead of
                    // waiting for an authentication challenge.
                    rs.PreAuthenticate = true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
            }
            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Order matters here: connect, load the report so the execution header is set on rs, set
        /// parameters, then render. Without a report path the method only logs entry and exit and
        /// writes no file.
        /// </summary>
        public void CreateOutput(KSOutReport report)
        {
            string methodName = "CreateOutput";
            _logger.EntryMessage(_className, methodName);
            KSReportDetails connDetails = new KSReportDetails();
            ReportExecution2005.ReportExecutionService rs = new ReportExecution2005.ReportExecutionService();
            ReportExecution2005.ExecutionInfo ei = new ReportExecution2005.ExecutionInfo();
            ReportExecution2005.ExecutionHeader eh = new ReportExecution2005.ExecutionHeader();
            try
            {
                connDetails = report.ReportDetails;
                ConnectToReportExecutionService(connDetails, rs);
                if (!string.IsNullOrEmpty(connDetails.FileSpec))
                {
                    _logger.Info(_className, methodName, "Report Definition File Path: " + connDetails.FileSpec);
                    // This header comes from a freshly built ExecutionInfo; the one that ties
                    // later calls to the report is filled in on rs by LoadReport.
                    eh.ExecutionID = ei.ExecutionID;
                    rs.ExecutionHeaderValue = eh;
                    ei = rs.LoadReport(connDetails.FileSpec, null);
                    _logger.Info(_className, methodName, "Report Definition File Name: " + connDetails.Name);
                    _logger.Info(_className, methodName, (string.IsNullOrEmpty(connDetails.PrintFileName) ? ("Report Definition Output File Name: " + ("\"Output file name blank\"")) : ("Report Definition Output File Name: " + connDetails.PrintFileName)));
                    _logger.Info(_className, methodName, string.Format("Report Output Format: {0}", connDetails.OutputFormat));
                    _logger.Info(_className, methodName, "Report Output File Path: " + report.PrintFileName);
                    List<KSReportParameter> reportParamsDB = new List<KSReportParameter>();
                    List<KSReportParameter> reportParamsRep = new List<KSReportParameter>();
                    var temp = ei.Parameters; // Store original Report Parameter from SSRS Server.
                    // Stored values come from the database; the report's declared parameters are
                    // read separately only to look up each parameter's type name for the log.
                    reportParamsDB = ReadReportParametersFromDB(report);

                    reportParamsRep = ReadReportParametersFromReport(connDetails);
                    List<KSReportParameter> reportParamsWithMultiValueChange = new List<KSReportParameter>();
                    // When no stored parameters exist, an empty array is passed to
                    // SetExecutionParameters below.
                    if (reportParamsDB.Count() > 0)
                    {
                        foreach (KSReportParameter dbParam in reportParamsDB)
                        {
                            // Names are compared with exact, case-sensitive Equals; an unmatched
                            // stored parameter just logs a null type and is still sent.
                            var matchParam = reportParamsRep.FirstOrDefault(rep => rep.Name.Equals(dbParam.Name));
                            string paramType = matchParam?.ParameterType;
                            _logger.Info(_className, methodName, "Parameter Prompt: " + dbParam.Prompt + ", Parameter Name: " + dbParam.Name + ", Parameter Type: " + paramType + ", Parameter Value: " + dbParam.Value);
                            // A value such as "A,B,C" turns into three entries with the same name,
                            // which the server reads as a multi-value parameter.
                            foreach (var param in this.GetParametersWithMultipleValues(dbParam))
                            {
                                reportParamsWithMultiValueChange.Add(param);
                            }
                        }
                    }
                    // For report with huge data (example BookingListing
                    rs.Timeout = 1800000;
                    // The timeout set just above is in milliseconds, so 1800000 allows 30 minutes
                    // per call; "en-us" is the culture the server uses to parse the values.
                    rs.SetExecutionParameters(this.GetParameterList(reportParamsWithMultiValueChange), "en-us");
                    // CredentialsRequired from LoadReport decides whether data source credentials
                    // are sent before rendering.
                    RenderReport(report, rs, ei.CredentialsRequired);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Maps each parameter one to one into the proxy type, keeping list order; only prompt,
        /// name and value are copied.
        /// </summary>
        private ReportExecution2005.ParameterValue[] GetParameterList(List<KSReportParameter> reportParameters)
        {
            ReportExecution2005.ParameterValue[] listParameter = new ReportExecution2005.ParameterValue[reportParameters.Count];
            for (int i = 0; i < reportParameters.Count; i++)
            {
                listParameter[i] = new ReportExecution2005.ParameterValue();
                listParameter[i].Label = reportParameters[i].Prompt;
                listParameter[i].Name = reportParameters[i].Name;
                listParameter[i].Value = reportParameters[i].Value;
            }

            return listParameter;
        }

        /// <summary>
        /// Splits a comma-separated value into one parameter per piece, copying only name, prompt
        /// and value. Pieces are not trimmed, so "A, B" yields "A" and " B". A blank value or one
        /// without a comma returns the original object itself.
        /// </summary>
        private List<KSReportParameter> GetParametersWithMultipleValues(KSReportParameter parameter)
        {
            List<KSReportParameter> listOfParams = new List<KSReportParameter>();
            if (!string.IsNullOrWhiteSpace(parameter.Value) && parameter.Value.Contains(','))
            {
                var repParamVal = parameter.Value.Split(',');
                foreach (var paramValue in repParamVal)
                {
                    KSReportParameter newParam = new KSReportParameter();
                    newParam.Prompt = parameter.Prompt;
                    newParam.Value = paramValue;
                    newParam.Name = parameter.Name;
                    listOfParams.Add(newParam);
                }
            }
            else
            {
                listOfParams.Add(parameter);
            }

            return listOfParams;
        }

        /// <summary>
        /// Sets the execution proxy's URL and credentials from the report's server details; it must
        /// run before LoadReport. Errors are logged and not rethrown.
        /// </summary>
        public void ConnectToReportExecutionService(KSReportDetails details, ReportExecution2005.ReportExecutionService rs)
        {
            string methodName = "ConnectToReportExecutionService";
            KSReportServerDetails reportServerDetails = details.ReportServerDetails;
            _logger.EntryMessage(_className, methodName);
            try
            {

                string serverUrl = reportServerDetails.ReportServerURL.EndsWith("/") ? reportServerDetails.ReportServerURL : reportServerDetails.ReportServerURL + "/";
                // A missing ReportServerEndpoint setting makes ToString throw, which is caught and
                // logged, leaving the URL unset.
                rs.Url = serverUrl + ConfigurationManager.AppSettings["ReportServerEndpoint"].ToString();
                _logger.Info(_className, methodName, "Report execution service URL: " + rs.Url);
                string userName = reportServerDetails.UserName;
                string password = AESCryption.DecryptStringAES(reportServerDetails.Password);
                // Same credential rule as the catalog helper: default credentials only when both
                // user name and password are empty.
                if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
                {
                    rs.Credentials = CredentialCache.DefaultCredentials;
                    _logger.Info(_className, methodName, "Reporting Services Connection: Default Credentials");
                }
                else
                {
                    rs.Credentials = new NetworkCredential(userName, password, reportServerDetails.Domain);
                    rs.PreAuthenticate = true;
                    _logger.Info(_className, methodName, "Reporting Services Connection User name: " + userName);
                    _logger.Info(_className, methodName, "Reporting Services Connection Domain: " + reportServerDetails.Domain);
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
            }
            _logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Loads stored parameters and lets ReplaceReportParameters adjust them for this output
        /// report. On failure the error is logged and rethrown.
        /// </summary>
        public List<KSReportParameter> ReadReportParametersFromDB(KSOutReport details)
        {
            List<KSReportParameter> reportParams = new List<KSReportParameter>();
            KSReportParameter reportParam = new KSReportParameter();
            string methodName = "ReadReportParametersFromDB";
            _logger.EntryMessage(_className, methodName);
            try
            {
                // ReplaceReportParameters returns nothing, so any changes it makes reach the
                // caller through this same list and its items.
                reportParams = _reportDAO.GetReportParameters(details);
                _reportDAO.ReplaceReportParameters(reportParams, details);                
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            _logger.ExitMessage(_className, methodName);
            return reportParams;
        }
        
        /// <summary>
        /// Builds the proxy parameter array straight from stored parameters, without the comma
        /// splitting that CreateOutput applies.
        /// </summary>
        public ReportExecution2005.ParameterValue[] SetReportParametersFromDB(KSOutReport report, ReportExecution2005.ReportExecutionService rs)
        {
            string methodName = "SetReportParametersFromDB";
            _logger.EntryMessage(_className, methodName);
            List<KSReportParameter> reportParams = new List<KSReportParameter>();
            ReportExecution2005.ParameterValue[] parameters;
            try
            {
                reportParams = ReadReportParametersFromDB(report);
                // Each element takes its name and label from the stored parameter at the same
                // position; any failure is caught below, logged and rethrown.
                parameters = new ReportExecution2005.ParameterValue[reportParams.Count];
                // Names and labels are filled first; values are filled by the name lookup below.
                for (int i = 0; i < reportParams.Count; i++)
                {
                    parameters[i] = new ReportExecution2005.ParameterValue();
                    parameters[i].Name = reportParams[i].Name;
                    parameters[i].Label = reportParams[i].Prompt;
                }
                
                if (parameters.Count() > 0)
                {
                    foreach (ReportExecution2005.ParameterValue parameter in parameters)
                    {
                        string name = parameter.Name;
                        string value = parameter.Value;

                        // Every stored parameter with a matching name is checked, so with
                        // duplicate names the last one in the list supplies the value.
                        foreach (KSReportParameter reportParam in reportParams)
                        {
                            if (reportParam.Name == name)
                            {
                                parameter.Value = reportParam.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            _logger.ExitMessage(_className, methodName);
            return parameters;
        }

        /// <summary>
        /// Renders the report already loaded on rs, using the execution header and parameters that
        /// CreateOutput has set.
        /// </summary>
        public void RenderReport(KSOutReport report, ReportExecution2005.ReportExecutionService rs, bool credentialsRequired)
        {
            string methodName = "RenderReport";
            _logger.EntryMessage(_className, methodName);
            byte[] result = null;
            string encoding = string.Empty;
            string mimeType = string.Empty;
            ReportExecution2005.Warning[] warnings = null;
            string[] streamIds = null;
            // The enum name is passed as the rendering format, so it must match a rendering
            // extension name known to the server.
            string format = report.ReportDetails.OutputFormat.ToString();            
            // Device info turns off the HTML viewer toolbar in the rendered output.
            string devInfo = @"<DeviceInfo><Toolbar>False</Toolbar></DeviceInfo>";
            string extension = string.Empty;
            
            try
            {
                ClientConnection rptCon = report.ReportConnection;
                // A single data source credential is prepared, and it is sent only when the loaded
                // report asks for credentials.
                ReportExecution2005.DataSourceCredentials[] credentials = new ReportExecution2005.DataSourceCredentials[1];
                // Both values are decrypted even when credentials are not required; a decryption
                // failure still aborts rendering through the catch below.
                string userName = AESCryption.DecryptStringAES(report.ReportConnection.Username);
                string password = AESCryption.DecryptStringAES(report.ReportConnection.Password);
                if (credentialsRequired)
                {
                    _logger.Info(_className, methodName, "Reporting Service Connection Username: " + userName);
                    _logger.Info(_className, methodName, "Reporting Service Database: " + rptCon.Database);
                    // The data source name is taken from the connection's database name, so it has
                    // to match the data source name defined in the report.
                    credentials[0] = new ReportExecution2005.DataSourceCredentials { DataSourceName = rptCon.Database, UserName = userName, Password = password };
                    rs.SetExecutionCredentials(credentials);
                }

                // Render returns the whole output as one byte array; extension, encoding, MIME
                // type, warnings and stream ids come back as out values.
                result = rs.Render(format, devInfo, out extension, out encoding, out mimeType, out warnings, out streamIds);
                _logger.Info(_className, methodName, "Render Report: " + report.PrintFileName + ", Extension: " + extension + ", Encoding: " + encoding + ", MimeType:" + mimeType);
                // Warnings do not stop the export; each one is logged with its code, message and
                // severity.
                if (warnings != null)
                {
                    for (int i = 0; i < warnings.Length; i++)
                    {
                        _logger.Warning(_className, methodName, "Warning Code: " + warnings[i].Code + ", Message: " + warnings[i].Message + ", Severity: " + warnings[i].Severity);
                    }
                }

                // If writing fails it is logged inside ExportRequiredReport and rethrown, so
                // RenderReport fails too.
                ExportRequiredReport(report.PrintFileName, result);
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            _logger.ExitMessage(_className, methodName);
        }
        
        /// <summary>
        /// Writes the rendered bytes to the given full path, creating the parent folder first if it
        /// does not exist.
        /// </summary>
        public void ExportRequiredReport(string fileName, Byte[] result)
        {
            string methodName = "ExportRequiredReport";
            _logger.EntryMessage(_className, methodName);
            try
            {
                _logger.Info(_className, methodName, "Path for exporting the report: " + fileName);
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    DirectoryInfo directoryInfo = Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    _logger.Info(_className, methodName, "New directory created: " + directoryInfo.FullName);
                }
                // File.Create replaces any existing file of the same name; the buffer size is set
                // to the output length.
                FileStream fs = File.Create(fileName, result.Length);

                _logger.Info(_className, methodName, "SSRS report created Successfully");
                fs.Write(result, 0, result.Length);
                _logger.Info(_className, methodName, "Data written to SSRS report Successfully");
                fs.Close();
            }
            catch (Exception e)
            {
                _logger.Error(_className, methodName, e);
                throw e;
            }
            _logger.ExitMessage(_className, methodName);
            
        }

        /// <summary>
        /// Not supported by this executor; any call throws NotImplementedException.
        /// </summary>
        public ClientConnection GetReportConnectionInformation(string serverName, string databaseName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Explicit interface member, so only a call through IReportExecutor reaches it and throws;
        /// the public three-argument RenderReport is a separate overload.
        /// </summary>
        void IReportExecutor.RenderReport(KSOutReport report, object rpt)
        {
            throw new NotImplementedException();
        }
    }
}
