/*
 * Reads and writes report, chart, sub-report, report-server and monitor records by calling stored
 * procedures. Reader columns are mapped onto contract objects through the inherited read helpers.
 * Most methods open their own connection, run one procedure, and close the reader and connection
 * in a finally block. The overloads that take a SqlConnection reuse the caller's connection and
 * leave it open. GetListOfReports is the deepest path: for each queued row it calls the
 * connection-sharing GetReportDetails, which may call the connection-sharing GetSubReports, and
 * then it resolves connection ids against a list loaded once through ConnectionDAO. Some methods
 * log and swallow errors and return defaults; others log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using KSContracts;
using MitaVel;
using GarbeTec;

namespace KSDAO
{
    /// <summary>
    /// Uses _connectionString, _ksVersion, _logger, _className and the readInt, readString,
    /// readStringWithoutTrim, readBoolean and readDateTime helpers, none of which are declared
    /// here, so they come from KSDAOBase. Every query method depends on them.
    /// </summary>
    public class ReportDAO : KSDAOBase
    {
        /// <summary>
        /// Only GetListOfReports uses this field. It loads every client connection once per call,
        /// so each queued report's connection id can be matched in memory instead of by one query
        /// per row.
        /// </summary>
        private ConnectionDAO _connectionDAO;

        /// <summary>
        /// Default constructor for Report DAO. This object will be used to make 
        /// the calls to the stored procedures in the database for dealing with Reports.
        /// </summary>
        /// <param name="logger">Logger to add error and debug messages to.</param>
        public ReportDAO(IKSLogger logger) : base(logger)
        {
            // _className is passed with every entry, exit and error log message, so log lines name
            // this class.
            _className = "ReportDAO";
            // The ConnectionDAO is built with the same logger, so its messages go to the same log
            // as this class.
            _connectionDAO = new ConnectionDAO(logger);
        }


        /// <summary>
        /// Gets a list of the reports that are to be sent during the current call of the service.
        /// </summary>
        /// <returns>List of reports to send now.</returns>
        public List<KSOutReport> GetListOfReports(int maxAttempts)
        {
            string methodName = "GetListOfReports";
            _logger.EntryMessage(_className, methodName);
            // This list is returned even when an error occurs. Because the catch only logs, the
            // caller receives whichever reports were added before the failure, or an empty list,
            // and cannot tell the two cases apart.
            List<KSOutReport> reports = new List<KSOutReport>();

            SqlDataReader drS = null;
            SqlConnection conn = null;

            try
            {
                // MultipleActiveResultSets is appended because GetReportDetails, and through it
                // GetSubReports, open further readers on this same connection while drS is still
                // open. Without it, ADO.NET throws as soon as the second reader is executed, and
                // the catch below would end the whole loop.
                conn = KSSQLHelper.GetSqlConnection(_connectionString + ";MultipleActiveResultSets=True");
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.getListofReports", conn);
  
                // The attempt limit is passed straight to the procedure. This method does no
                // filtering of its own on the attempts column that it reads back into
                // SendAttempts.
                cmdS.Parameters.Add(new SqlParameter("@maxAttempts", System.Data.SqlDbType.Int)).Value = maxAttempts;

                drS = cmdS.ExecuteReader();
                if (drS.HasRows)
                {
                    // Connection details are loaded only when at least one report row exists, so a
                    // call with nothing queued never touches ConnectionDAO. The same list serves
                    // every report and sub-report in this call.
                    List<ClientConnection> connList = _connectionDAO.GetAllConnectionDetails();
                    using (drS)
                    {
                        while (drS.Read())
                        {
                            // Fresh report, details and application objects are created for every
                            // row, so nothing read for one queued report carries over into the
                            // next.
                            KSOutReport rpt = new KSOutReport();
                            KSReportDetails rptDetails = new KSReportDetails();
                            KS_Application app = new KS_Application();
                            ClientConnection clientCon = new ClientConnection();
                            rpt.Id = readInt(drS, "id", -1);
                            rpt.IsComplete = readBoolean(drS, "complete", false);
                            rpt.Status = readInt(drS, "status", -1);
                            rpt.Description = readString(drS, "description", "");
                            rpt.Section = readInt(drS, "section", -1);
                            rpt.Section_Id = readInt(drS, "section_id", -1);
                            rpt.Package_Id = readInt(drS, "package_id", -1);
                            rpt.Report_Id = readInt(drS, "report_id", -1);
                            rpt.PrintFileName = readString(drS, "printfilename", "");
                            rpt.PrintFileType = readInt(drS, "printfiletype", -1);
                            rpt.DatabaseType = readInt(drS, "databasetype", -1);
                            // The application object built here holds only the name and id from
                            // this queue row. It becomes rpt.Application, separate from the
                            // Application object inside the report details.
                            app.Description = readString(drS, "application_name", "");
                            app.Id = readInt(drS, "application_id", -1);
                            rpt.ModifiedDate = readDateTime(drS, "changed_dt");
                            rpt.ModifiedBy = readString(drS, "changed_user", "");
                            rpt.CreateDate = readDateTime(drS, "created_dt");
                            rpt.CreatedBy = readString(drS, "created_user", "");
                            rpt.Modified_version = readString(drS, "changed_version", "");
                            rpt.Created_version = readString(drS, "created_version", "");
                            rpt.ReportParameters = readString(drS, "dbparams", "");
                            // The definition id from the queue row seeds the details object, which
                            // GetReportDetails fills on the shared connection for this row's
                            // section. GetReportDetails rethrows its errors, so a failure there is
                            // caught by this method's catch and stops the loop for all remaining
                            // rows.
                            rptDetails.Id = rpt.Report_Id;
                            rptDetails = GetReportDetails(rptDetails, conn, rpt.Section_Id);
                            rpt.SendAttempts = readInt(drS, "attempts", -1);
                            rpt.ReportDetails = rptDetails;
                            // The connection id stored on the report definition, not on the queue
                            // row, decides which client connection the report runs against.
                            clientCon.Id = rptDetails.ConnectionId;
                            ClientConnection connection = new ClientConnection();
                            // FirstOrDefault yields null when no loaded connection has the
                            // definition's ConnectionId, so ReportConnection can be null on a
                            // returned report.
                            connection = connList.FirstOrDefault(x=>x.Id == clientCon.Id);
                            rpt.ReportConnection = connection;
                            rpt.Application = app;
                            // The connection-sharing GetReportDetails fetches sub-reports only
                            // when KeepReportConnection is set, so their connections are resolved
                            // only in that case. A sub-report whose ConnectionId matches nothing
                            // in connList gets a null Connection.
                            if (rptDetails.KeepReportConnection)
                            {
                                foreach (KSSubReport subReport in rptDetails.SubReports)
                                {
                                    subReport.Connection = connList.FirstOrDefault(x => x.Id == subReport.ConnectionId); 
                                }
                            }
                            reports.Add(rpt);

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures anywhere in the loop are only logged, including those rethrown by
                // GetReportDetails and GetSubReports, and the partly built list is still returned.
                this._logger.Error(_className, methodName, ex);
            }
            finally
            {
                // The reader is closed here when the using block never ran, for example because
                // the procedure returned no rows. It is also closed when an exception was thrown
                // before the using block was entered. The shared connection is closed only after
                // every nested reader on it has finished.
                if ((drS != null) && (!drS.IsClosed)) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return reports;
        }

        /// <summary>
        /// Counts the number of pending reports in monitor table for Monitor Home page
        /// </summary>
        public int CountPendingReports(int maxAttempts)
        {
            string methodName = "CountPendingReports";
            // The value stays -1 when any step throws, because the catch only logs. That lets a
            // caller tell a failure from a real count of zero.
            int returnValue = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.countPendingReports", conn);
                cmdS.Parameters.Add(new SqlParameter("@maxAttempts", System.Data.SqlDbType.Int)).Value = maxAttempts;               
                // ExecuteScalar returns the first column of the first row. If the procedure
                // returns no rows, the null result converts to 0.
                returnValue = Convert.ToInt32(cmdS.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                // The connection is closed whether or not the count succeeded.
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }



        /// <summary>
        /// Gets the report or chart definitions of an application.
        /// </summary>
        /// <param name="app">The application to get the definitions for.</param>
        /// <param name="returnAll">Return reports and charts.</param>
        /// <param name="justCrystalAndSSRS">Return just reports.</param>
        /// <returns>List of definitions, one per id.</returns>
        public List<KSReportDefinitionBase> GetListOfReportDefinitions(KS_Application app, bool returnAll, bool justCrystalAndSSRS)
        {
            string methodName = "GetListOfReportDefinitions";
           
            List<KSReportDefinitionBase> reports = new List<KSReportDefinitionBase>();
            // One KSReportParameter instance is created here and handed to setParameters for every
            // row read below, rather than one per row.
            KSReportParameter reportParameter = new KSReportParameter();

            int reportType = -1; // if -1 get charts and reports
            SqlDataReader drS = null;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.getListofReportDefinitions", conn);


                // returnAll takes precedence, so with both flags true the type sent is -1. The
                // values -1, 3 and 1 are only forwarded as @type; the procedure decides which
                // definitions each of them selects.
                if (returnAll) //get all
                { reportType = -1; }
                else if (justCrystalAndSSRS) //just reports
                { reportType = 3; }
	            else //just charts
	            {
                    reportType = 1;
	            }
                cmdS.Parameters.Add("@type", SqlDbType.Int).Value = reportType;
                // Only the application's Id is sent. The rest of the passed application object has
                // no effect on the query.
                cmdS.Parameters.Add("@app_id", SqlDbType.Int).Value = app.Id;

                drS = cmdS.ExecuteReader();
                // With no rows the using block is skipped, the finally block closes the reader,
                // and an empty list is returned.
                if (drS.HasRows)
                {
                    using (drS)
                    {
                        while (drS.Read())
                        {
                            // The object kind is chosen from the flags, not from each row's type
                            // column. With returnAll set, chart rows are also read as
                            // KSReportDetails with parameter fields. Only the charts-only call
                            // builds KSChartDetails. The else-if test below is always true when it
                            // is reached.
                            if (returnAll || justCrystalAndSSRS)
                            {
                                KSReportDetails rpt = new KSReportDetails();
                                // Only the application's Id is copied onto each definition. Its
                                // name and other fields are not filled by this query.
                                rpt.Application.Id = app.Id;
                                rpt.Id = readInt(drS, "id", -1);
                                rpt.Description = readString(drS, "description", "");
                                rpt.ReportType = (MitaVel.KSReportDefinitionBase.ReportTypes)(readInt(drS, "type", -1));
                                rpt.Name = readString(drS, "name", "");
                                rpt.FileSpec = readString(drS, "filespec", "");
                                rpt.ParametersDB = readStringWithoutTrim(drS, "parameter_names", "");
                                string paramaterNames = rpt.ParametersDB;
                                string parameterTypesDB = readStringWithoutTrim(drS, "parameter_types", "");
                                string paramDefaults = readStringWithoutTrim(drS, "parameter_defaults", "");
                                string paramPrompts = readStringWithoutTrim(drS, "parameter_prompts", "");
                                string paramValues = readStringWithoutTrim(drS, "parameter_values", "");
                                string discreteOrRange = readStringWithoutTrim(drS, "discreteOrRange", "");
                                // The output style number is cast straight to ReportFormatEnum. A
                                // value with no matching member is still stored, as an unnamed
                                // enum value.
                                rpt.OutputFormat = (KSReportDefinitionBase.ReportFormatEnum)(readInt(drS, "output_style", -1));



                                // setParameters receives the parameter names, types, defaults,
                                // prompts, values and discrete-or-range string read above, plus
                                // the shared reportParameter object. The list it returns becomes
                                // this definition's parameters.
                                rpt.ReportParameters = reportParameter.setParameters(paramaterNames, parameterTypesDB, paramDefaults, paramPrompts, paramValues, reportParameter, discreteOrRange);
                                reports.Add(rpt);
                            }
                            else if (!returnAll && !justCrystalAndSSRS)
                            {
                                KSChartDetails rpt = new KSChartDetails();
                                rpt.Application.Id = app.Id;
                                rpt.Id = readInt(drS, "id", -1);
                                rpt.Description = readString(drS, "description", "");
                                rpt.ReportType = (MitaVel.KSReportDefinitionBase.ReportTypes)(readInt(drS, "type", -1));
                                rpt.Name = readString(drS, "name", "");
                                rpt.FileSpec = readString(drS, "filespec", "");
                                rpt.Connections = readString(drS, "connections", "");
                                string paramValues = readString(drS, "parameter_types", "");
                                // For chart rows, the parameter_types column carries the chart
                                // settings, and UtilityDAO.GetChartType derives the ChartType from
                                // that string.
                                rpt.ChartType = UtilityDAO.GetChartType(paramValues);
                                reports.Add(rpt);
                               
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this._logger.Error(_className, methodName, ex);
                // After logging, throw; rethrows the original exception. The finally block still
                // runs first and closes the reader and connection.
                throw;
            }
            finally
            {
                if ((drS != null) && (!drS.IsClosed)) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            // Rows that share an Id are collapsed, keeping the first one read. For example, ids 5,
            // 5, 7 in reader order give two definitions, 5 and 7, with the first row for 5 kept.
            // This runs only after a successful read, since errors are rethrown above.
            reports = reports.GroupBy(x => x.Id).Select(x => x.First()).ToList();
            
            return reports;
        }


        /// <summary>
        /// Gets the details of a report for preview or running.
        /// </summary>
        /// <param name="report">Report to fill in details for prior to running or previewing.</param>
        /// <param name="sectionId">Section the report belongs to.</param>
        /// <returns>The report with details filled in.</returns>
        public KSReportDetails GetReportDetails(KSReportDetails report, int sectionId = -1)
        {
            // Fills in and returns the same KSReportDetails that was passed in, using only its Id
            // and the section id as inputs. If the procedure returns no rows, the object comes
            // back unchanged. If it returns several, each row overwrites the fields and the last
            // one wins.
            string methodName = "GetReportDetails";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader drG = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.getReportDetails", conn);
                cmdR.Parameters.Add("@Id", SqlDbType.Int).Value = report.Id;
                // sectionId defaults to -1 when the caller omits it. The value is forwarded
                // unchanged, and the procedure decides how -1 is treated.
                cmdR.Parameters.Add("@sectionId", SqlDbType.Int).Value = sectionId;

                drG = cmdR.ExecuteReader();
                // With no rows the object is returned untouched, so the caller cannot tell a
                // missing definition from one that had nothing new to fill.
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            report.Id = readInt(drG, "id", -1);
                            report.Ukey = readString(drG, "ukey", "");
                            report.EPak_Id = readInt(drG, "epak_id", -1);
                            report.Description = readString(drG, "description", "");
                            // Only Application.Text is set from the row. The application's Id
                            // stays as it was on the object passed in.
                            report.Application.Text = readString(drG, "application", "");
                            report.OutlineId = readInt(drG, "outline_id", -1); ;
                            report.OutlineOwnerId = readInt(drG, "outline_owner_id", -1);
                            report.ReportType = (KSReportDefinitionBase.ReportTypes)(readInt(drG, "type", -1));
                            report.Name = readString(drG, "name", "");
                            report.FileSpec = readString(drG, "filespec", ""); ;
                            report.PrintFileName = readString(drG, "printfilename", "");
                            report.DatabaseType = readInt(drG, "databasetype", -1);
                            report.Connections = readString(drG, "connections", "");
                            report.ConnectionId = readInt(drG, "connection_id", -1);
                            report.ModifiedDate = readDateTime(drG, "changed_dt");
                            report.ModifiedBy = readString(drG, "changed_user", "");
                            report.CreateDate = readDateTime(drG, "created_dt");
                            report.CreatedBy = readString(drG, "created_user", "");
                            report.Modified_version = readString(drG, "changed_version", "");
                            report.Created_version = readString(drG, "created_version", "");
                            report.ReportServerID = readInt(drG, "reportserverid", -1);
                            report.DiscreteOrRange = readString(drG, "discreteOrRange", "");
                            report.OutputFormat = (KSReportDefinitionBase.ReportFormatEnum)(readInt(drG, "param_output_style", -1));
                            report.KeepReportConnection = readBoolean(drG, "keep_report_connection", false);
                            // Extra data is loaded by report type. Reports get their sub-reports,
                            // Charts take their settings from parameter_types, and SSRS
                            // definitions get their server record. Any other type gets nothing
                            // extra.
                            switch (report.ReportType)
                            {
                                case  KSReportDefinitionBase.ReportTypes.Reports:
                                    // This overload always loads sub-reports for Reports,
                                    // regardless of KeepReportConnection. GetSubReports opens its
                                    // own connection, separate from this one.
                                    report.SubReports = GetSubReports(report.Id);
                                    break;
                                case KSReportDefinitionBase.ReportTypes.Charts:
                                    report.ChartParameters = readString(drG, "parameter_types", "");
                                    break;
                                case KSReportDefinitionBase.ReportTypes.SSRS:
                                    List<KSReportServerDetails> serverList = GetReportServerDetails(report.ReportServerID);
                                    // Only the first server returned is used. When the id matches
                                    // nothing, an empty KSReportServerDetails is stored instead of
                                    // null, so callers can read ReportServerDetails without a null
                                    // check.
                                    report.ReportServerDetails = (serverList.Count > 0) ? serverList[0] : new KSReportServerDetails();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // The error is logged and rethrown, so, unlike GetListOfReports, a failure here
                // reaches the caller.
                throw ex;
            }
            finally
            {
                if ((drG != null) && (!drG.IsClosed)) { drG.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return report;

        }

        /// <summary>
        /// Get any subreports belonging to a parent report
        /// </summary>
        /// <param name="reportId">Id of the parent report.</param>
        /// <returns>The subreports of the report.</returns>
        public List<KSSubReport> GetSubReports(int reportId)
        {
            // Opens its own connection for one query and returns a new list, which is empty when
            // the report has no sub-reports. Errors are logged and rethrown.
            string methodName = "GetSubReports";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader drG = null;
            SqlConnection conn = null;
            List<KSSubReport> subReports = new List<KSSubReport>();
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.getSubReports", conn);
                cmdR.Parameters.Add("@report_id", SqlDbType.Int).Value = reportId;

                // No other reader is open on this private connection, so this overload does not
                // need multiple active result sets.
                drG = cmdR.ExecuteReader();
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            // Each row becomes one KSSubReport carrying only its ConnectionId.
                            // Resolving that id to a ClientConnection is left to the caller, as
                            // GetListOfReports does.
                            KSSubReport subReport = new KSSubReport()
                            {
                                Id = readInt(drG, "id", -1),
                                Name = readString(drG, "name", ""),
                                ReportId = readInt(drG, "report_id", -1),
                                ConnectionId = readInt(drG, "connection_id", -1)
                            };
                            subReports.Add(subReport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if ((drG != null) && (!drG.IsClosed)) { drG.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return subReports;

        }
        /// <summary>
        /// Get any subreports belonging to a parent report
        /// </summary>
        /// <param name="reportId">Id of the parent report.</param>
        /// <param name="connection">Open connection to use.</param>
        /// <returns>The subreports of the report.</returns>
        public List<KSSubReport> GetSubReports(int reportId, SqlConnection connection)
        {
            // Runs the same query and mapping as the other overload, but on the caller's
            // connection, which it does not close. The caller owns the connection. When a reader
            // is already open on it, the connection string must allow multiple active result sets,
            // as GetListOfReports arranges.
            string methodName = "GetSubReports";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader drG = null;
            List<KSSubReport> subReports = new List<KSSubReport>();
            try
            {
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.getSubReports", connection);
                cmdR.Parameters.Add("@report_id", SqlDbType.Int).Value = reportId;

                // This reader opens while the caller's GetReportDetails reader is still positioned
                // on a row of the same connection.
                drG = cmdR.ExecuteReader();
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            KSSubReport subReport = new KSSubReport()
                            {
                                Id = readInt(drG, "id", -1),
                                Name = readString(drG, "name", ""),
                                ReportId = readInt(drG, "report_id", -1),
                                ConnectionId = readInt(drG, "connection_id", -1)
                            };
                            subReports.Add(subReport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                // Only the reader is closed here. The shared connection stays open for the caller.
                if ((drG != null) && (!drG.IsClosed)) { drG.Close(); }
                _logger.ExitMessage(_className, methodName);
            }

            return subReports;

        }

        /// <summary>
        /// This connection-sharing variant is used by GetListOfReports. It runs the same procedure
        /// and mapping as the other GetReportDetails, with three differences: it does not set
        /// DiscreteOrRange, it loads sub-reports only when KeepReportConnection is true, and it
        /// leaves the caller's connection open.
        /// </summary>
        public KSReportDetails GetReportDetails(KSReportDetails report, SqlConnection connection, int sectionId = -1)
        {
            string methodName = "GetReportDetails";
            _logger.EntryMessage(_className, methodName);
            SqlDataReader drG = null;

            try
            {
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.getReportDetails", connection);
                cmdR.Parameters.Add("@Id", SqlDbType.Int).Value = report.Id;
                cmdR.Parameters.Add("@sectionId", SqlDbType.Int).Value = sectionId;

                // The caller's queue reader is still open on this connection, so this second
                // active reader relies on MultipleActiveResultSets being enabled.
                drG = cmdR.ExecuteReader();
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            report.Id = readInt(drG, "id", -1);
                            report.Ukey = readString(drG, "ukey", "");
                            report.EPak_Id = readInt(drG, "epak_id", -1);
                            report.Description = readString(drG, "description", "");
                            report.Application.Text = readString(drG, "application", "");
                            report.OutlineId = readInt(drG, "outline_id", -1); ;
                            report.OutlineOwnerId = readInt(drG, "outline_owner_id", -1);
                            report.ReportType = (KSReportDefinitionBase.ReportTypes)(readInt(drG, "type", -1));
                            report.Name = readString(drG, "name", "");
                            report.FileSpec = readString(drG, "filespec", ""); ;
                            report.PrintFileName = readString(drG, "printfilename", "");
                            report.DatabaseType = readInt(drG, "databasetype", -1);
                            report.Connections = readString(drG, "connections", "");
                            report.ConnectionId = readInt(drG, "connection_id", -1);
                            report.ModifiedDate = readDateTime(drG, "changed_dt");
                            report.ModifiedBy = readString(drG, "changed_user", "");
                            report.CreateDate = readDateTime(drG, "created_dt");
                            report.CreatedBy = readString(drG, "created_user", "");
                            report.Modified_version = readString(drG, "changed_version", "");
                            report.Created_version = readString(drG, "created_version", "");
                            report.ReportServerID = readInt(drG, "reportserverid", -1);
                            report.OutputFormat = (KSReportDefinitionBase.ReportFormatEnum)(readInt(drG, "param_output_style", -1));
                            report.KeepReportConnection = readBoolean(drG, "keep_report_connection", false);
                            switch (report.ReportType)
                            {
                                case KSReportDefinitionBase.ReportTypes.Reports:
                                    // Sub-reports are read on the same connection while drG is
                                    // open. When the flag is false, SubReports keeps whatever
                                    // value the object already had.
                                    if (report.KeepReportConnection)
                                    {
                                        report.SubReports = GetSubReports(report.Id, connection);
                                    }
                                    break;
                                case KSReportDefinitionBase.ReportTypes.Charts:
                                    report.ChartParameters = readString(drG, "parameter_types", "");
                                    break;
                                case KSReportDefinitionBase.ReportTypes.SSRS:
                                    // The SSRS branch calls GetReportServerDetails, which opens a
                                    // separate connection of its own rather than using the shared
                                    // one.
                                    List<KSReportServerDetails> serverList = GetReportServerDetails(report.ReportServerID);
                                    report.ReportServerDetails = (serverList.Count > 0) ? serverList[0] : new KSReportServerDetails();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                // The caller's connection is left open here. GetListOfReports closes it when its
                // own loop ends.
                if ((drG != null) && (!drG.IsClosed)) { drG.Close(); }
                _logger.ExitMessage(_className, methodName);
            }

            return report;

        }
        public List<KSReportServerDetails> GetReportServerDetails(int? ID)
        {
            string methodName = "GetReportServerDetails";
            _logger.EntryMessage(_className, methodName);
            List<KSReportServerDetails> serverList = new List<KSReportServerDetails>();
            SqlDataReader drG = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdRS = KSSQLHelper.GetSqlCommand("dbo.getReportServerDetails", conn);
                if (ID.HasValue)
                {
                    cmdRS.Parameters.Add("@ID", SqlDbType.Int).Value = ID;
                }
                // An empty list is returned when no server matches. GetReportDetails relies on
                // this and substitutes an empty server object.
                drG = cmdRS.ExecuteReader();
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            KSReportServerDetails serverDetails = new KSReportServerDetails();
                            serverDetails.Id = readInt(drG, "id", -1);
                            serverDetails.Ukey = readString(drG, "ukey", "");
                            serverDetails.EPak_Id = readInt(drG, "epak_id", -1);
                            serverDetails.Description = readString(drG, "description", "");
                            serverDetails.isActive = readBoolean(drG, "active", false);
                            serverDetails.ReportServerURL = readString(drG, "reportserverurl", "");
                            serverDetails.ReportServer2010URL = readString(drG, "reportserver2010url", "");
                            serverDetails.UserName = readString(drG, "username", "");
                            // The decrypt call is skipped only when the value read is null.
                            if (serverDetails.UserName != null)
                            {
                                serverDetails.UserName = KSCrypt.DecryptUser(serverDetails.UserName);
                            }
                            serverDetails.Password = readString(drG, "password", "");
                            if (serverDetails.Password != null)
                            {
                                serverDetails.Password = KSCrypt.DecryptPassword(serverDetails.Password);
                                // SaveUpdateReportServerDetails expects this AES form back: it
                                // AES-decrypts the password and reapplies KSCrypt before saving.
                                serverDetails.Password = AESCryption.EncryptStringAES(serverDetails.Password);
                            }
                            serverDetails.Notes = readString(drG, "notes", "");
                            serverDetails.ModifiedDate = readDateTime(drG, "changed_dt");
                            serverDetails.ModifiedBy = readString(drG, "changed_user", "");
                            serverDetails.CreateDate = readDateTime(drG, "created_dt");
                            serverDetails.CreatedBy = readString(drG, "created_user", "");
                            serverDetails.Modified_version = readString(drG, "changed_version", "");
                            serverDetails.Created_version = readString(drG, "created_version", "");
                            serverDetails.Domain = readString(drG, "domain", "");
                            serverList.Add(serverDetails);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if ((drG != null) && (!drG.IsClosed)) { drG.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return serverList;
        }
        /// <summary>
        /// Lists report servers for a pair of users by passing both user ids to the procedure.
        /// Unlike GetReportServerDetails, it never reads the password column, so the returned
        /// objects carry no password. It also flags each server as selected or not.
        /// </summary>
        public List<KSReportServerDetails> GetSSRSLocationsForKSUser(KSUser loggedInUser, KSUser selectedUser)
        {
            string methodName = "GetSSRSLocationsForKSUser";
            _logger.EntryMessage(_className, methodName);
            List<KSReportServerDetails> serverList = new List<KSReportServerDetails>();
            SqlDataReader drG = null;
            SqlConnection conn = null;
            try
            {

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // Both the logged-in user and the selected user must be non-null, because their Id
                // properties are read while building the parameters.
                SqlCommand cmdRS = KSSQLHelper.GetSqlCommand("dbo.getSSRSListForKSUser", conn);
                cmdRS.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = loggedInUser.Id;
                cmdRS.Parameters.Add("@selectedUserID", SqlDbType.Int).Value = selectedUser.Id;
                drG = cmdRS.ExecuteReader();
                if (drG.HasRows)
                {
                    using (drG)
                    {
                        while (drG.Read())
                        {
                            KSReportServerDetails serverDetails = new KSReportServerDetails();
                            serverDetails.Id = readInt(drG, "id", -1);
                            serverDetails.Ukey = readString(drG, "ukey", "");
                            serverDetails.EPak_Id = readInt(drG, "epak_id", -1);
                            serverDetails.Description = readString(drG, "description", "");
                            serverDetails.isActive = readBoolean(drG, "active", false);
                            serverDetails.ReportServerURL = readString(drG, "reportserverurl", "");
                            serverDetails.ReportServer2010URL = readString(drG, "reportserver2010url", "");
                            serverDetails.UserName = readString(drG, "username", "");

                            if (serverDetails.UserName != null)
                            {
                                serverDetails.UserName = KSCrypt.DecryptUser(serverDetails.UserName);
                            }
                            //don't decrypt the password in here. It could be plain if it is an encrypted connection
                            serverDetails.Notes = readString(drG, "notes", "");
                            serverDetails.ModifiedDate = readDateTime(drG, "changed_dt");
                            serverDetails.ModifiedBy = readString(drG, "changed_user", "");
                            serverDetails.CreateDate = readDateTime(drG, "created_dt");
                            serverDetails.CreatedBy = readString(drG, "created_user", "");
                            serverDetails.Modified_version = readString(drG, "changed_version", "");
                            serverDetails.Created_version = readString(drG, "created_version", "");
                            // Only the value 1 marks a server as selected. Zero, any other number,
                            // and the -1 default all give false.
                            serverDetails.IsSelected = readInt(drG, "is_selected", -1) == 1 ? true : false;
                            serverDetails.Domain = readString(drG, "domain", "");
                            serverList.Add(serverDetails);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if (drG != null) { drG.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return serverList;
        }

        /// <summary>
        /// Writes a SSRS Connection into the server
        /// </summary>
        /// <param name="serverDetails">SSRS Connection</param>
        /// <returns>Number of rows affected.</returns>
        public int SaveUpdateReportServerDetails(KSReportServerDetails serverDetails)
        {
            // Saves one report server through a single procedure call. IsNew is passed as @isNew
            // for the procedure to act on, and the result is the row count from ExecuteNonQuery.
            // Errors are logged and rethrown.
            string methodName = "SaveUpdateReportServerDetails";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdRS = KSSQLHelper.GetSqlCommand("dbo.saveUpdateReportServerDetails", conn);

                cmdRS.Parameters.Add("@userId", SqlDbType.Int).Value = serverDetails.UserId;
                cmdRS.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmdRS.Parameters.Add("@id", SqlDbType.Int).Value = serverDetails.Id;
                cmdRS.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = serverDetails.IsNew;

                // ukey and epak_id are always sent as database NULL, whatever the object holds.
                cmdRS.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                cmdRS.Parameters.Add("@epak_id", SqlDbType.Int).Value = DBNull.Value;

                cmdRS.Parameters.Add("@description", SqlDbType.NVarChar).Value = serverDetails.Description;
                cmdRS.Parameters.Add("@active", SqlDbType.Bit).Value = serverDetails.isActive;
                cmdRS.Parameters.Add("@reportserverurl", SqlDbType.NVarChar).Value = serverDetails.ReportServerURL;
                cmdRS.Parameters.Add("@reportserver2010url", SqlDbType.NVarChar).Value = serverDetails.ReportServer2010URL;
                if (serverDetails.UserName != null)
                {
                    // The object passed in is changed. After this call, its UserName holds the
                    // KSCrypt-encrypted form and its Password the KSCrypt-encrypted form. Reusing
                    // the same object for display or for a second save would therefore apply the
                    // encryption again.
                    serverDetails.UserName = KSCrypt.EncryptUser(serverDetails.UserName);
                }
                cmdRS.Parameters.Add("@username", SqlDbType.NVarChar).Value = serverDetails.UserName;
                // The password arrives AES-encrypted, in the form GetReportServerDetails hands
                // out. It is AES-decrypted and then KSCrypt-encrypted for storage. When Password
                // is null, the @password parameter is left out entirely rather than sent as NULL.
                if (serverDetails.Password != null)
                {
                    serverDetails.Password = AESCryption.DecryptStringAES(serverDetails.Password);
                    serverDetails.Password = KSCrypt.EncryptPassword(serverDetails.Password);
                    cmdRS.Parameters.Add("@password", SqlDbType.NVarChar).Value = serverDetails.Password;
                }
                cmdRS.Parameters.Add("@notes", SqlDbType.NVarChar).Value = serverDetails.Notes;
                cmdRS.Parameters.Add("@changed_dt", SqlDbType.DateTime).Value = serverDetails.ModifiedDate;
                cmdRS.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = serverDetails.ModifiedBy;
                cmdRS.Parameters.Add("@created_dt", SqlDbType.DateTime).Value = serverDetails.CreateDate;
                cmdRS.Parameters.Add("@created_user", SqlDbType.NVarChar).Value = serverDetails.CreatedBy;
                // Both version parameters receive the running version. The procedure decides which
                // of them it writes for an insert or an update.
                cmdRS.Parameters.Add("@changed_version", SqlDbType.NVarChar).Value = _ksVersion;
                cmdRS.Parameters.Add("@created_version", SqlDbType.NVarChar).Value = _ksVersion;
                cmdRS.Parameters.Add("@domain", SqlDbType.NVarChar).Value = serverDetails.Domain;

                // ExecuteNonQuery returns the affected row count, or -1 when the procedure turns
                // row counts off with NOCOUNT.
                returnValue = cmdRS.ExecuteNonQuery();



            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Creates or updates a report.
        /// </summary>
        /// <param name="report">The report to create or update.</param>
        public int SaveReport(KSReportDetails report)
        {
            string methodName = "SaveReport";
            int returnValue = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                // The report's parameter list is loaded into a helper object. Its names, types,
                // defaults, prompts and range-or-discrete properties supply the stored string
                // forms sent below.
                KSReportParameter reportParameter = new KSReportParameter();
                KSReportServerDetails serverDetails = new KSReportServerDetails();
                reportParameter.ParameterList = report.ReportParameters;
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // A new connection is opened for every save. Nothing here wraps this call with the
                // sub-report save or delete methods in one transaction.
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.saveReportDefinition", conn);

                cmdR.Parameters.Add("@id", SqlDbType.Int).Value = report.Id;
                cmdR.Parameters.Add("@isNew", System.Data.SqlDbType.Bit).Value = report.IsNew;
                cmdR.Parameters.Add("@ukey", SqlDbType.NVarChar).Value = DBNull.Value;
                cmdR.Parameters.Add("@epak_id", SqlDbType.Int).Value = DBNull.Value;

                cmdR.Parameters.Add("@outline_id", SqlDbType.Int).Value = report.OutlineId;
                cmdR.Parameters.Add("@type", SqlDbType.Int).Value = report.ReportType;
                cmdR.Parameters.Add("@name", SqlDbType.NVarChar).Value = report.Name;
                cmdR.Parameters.Add("@appId", SqlDbType.Int).Value = report.Application.Id;
                cmdR.Parameters.Add("@appName", SqlDbType.NVarChar).Value = report.Application.Text;
                cmdR.Parameters.Add("@printFileName", SqlDbType.NVarChar).Value = report.PrintFileName;
                cmdR.Parameters.Add("@databaseType", SqlDbType.Int).Value = report.DatabaseType;
                // @reportserverid, @description, @parameter_types and @filespec are added only
                // inside the per-type blocks. Each is therefore sent for SSRS, Reports and Charts
                // definitions and not at all for any other type. SSRS definitions send their
                // server's id, so ReportServerDetails must be set for them.
                if (report.ReportType == KSReportDefinitionBase.ReportTypes.SSRS)
                {
                    cmdR.Parameters.Add("@description", SqlDbType.NVarChar).Value = report.Description;
                    cmdR.Parameters.Add("@reportserverid", SqlDbType.Int).Value = report.ReportServerDetails.Id;
                    cmdR.Parameters.Add("@parameter_types", SqlDbType.NVarChar).Value = reportParameter.ParameterTypesDB;
                    cmdR.Parameters.Add("@filespec", SqlDbType.NVarChar).Value = report.FileSpec;
                }

                // Crystal-style reports send NULL for the server id and take their parameter types
                // from the parameter list.
                if (report.ReportType == KSReportDefinitionBase.ReportTypes.Reports)
                {
                    cmdR.Parameters.Add("@reportserverid", SqlDbType.Int).Value = DBNull.Value;
                    cmdR.Parameters.Add("@description", SqlDbType.NVarChar).Value = report.Description;
                    cmdR.Parameters.Add("@parameter_types", SqlDbType.NVarChar).Value = reportParameter.ParameterTypesDB;
                    cmdR.Parameters.Add("@filespec", SqlDbType.NVarChar).Value = report.FileSpec;
                }

                // These parameters are sent for every report type, including charts, whose
                // parameter list may be empty.
                cmdR.Parameters.Add("@discreteOrRange", SqlDbType.NVarChar).Value = reportParameter.RangeOrDiscreteTypes;
                cmdR.Parameters.Add("@connections", SqlDbType.NVarChar).Value = report.Connections;
                // The connection id comes from the application's connection, so
                // report.Application.Connection must be set before saving.
                cmdR.Parameters.Add("@connection_id", SqlDbType.Int).Value = report.Application.Connection.Id;
                cmdR.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value = reportParameter.ParameterNamesDB;

                // Charts store ChartParameters in parameter_types instead of the types derived
                // from the parameter list.
                if (report.ReportType == KSReportDefinitionBase.ReportTypes.Charts)
                {

                    cmdR.Parameters.Add("@reportserverid", SqlDbType.Int).Value = DBNull.Value;
                    cmdR.Parameters.Add("@description", SqlDbType.NVarChar).Value = report.Description;
                    cmdR.Parameters.Add("@parameter_types", SqlDbType.NVarChar).Value = report.ChartParameters;
                    cmdR.Parameters.Add("@filespec", SqlDbType.NVarChar).Value = report.FileSpec;
                }

                cmdR.Parameters.Add("@parameter_defaults", SqlDbType.NVarChar).Value = reportParameter.ParameterDefaultsDB;
                cmdR.Parameters.Add("@parameter_prompts", SqlDbType.NVarChar).Value = reportParameter.ParameterPromptsDB;
                // The user recorded is CreatedBy for a new report and ModifiedBy otherwise.
                cmdR.Parameters.Add("@user", SqlDbType.NVarChar).Value = report.IsNew ? report.CreatedBy : report.ModifiedBy; ;
                cmdR.Parameters.Add("@ksVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmdR.Parameters.Add("@keep_report_connection", System.Data.SqlDbType.Bit).Value = report.KeepReportConnection;

                // The procedure's first returned value becomes the result. A null result converts
                // to 0, and errors are rethrown rather than leaving -1.
                returnValue = Convert.ToInt32(cmdR.ExecuteScalar());

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        public int DeleteSubReport(int reportId)
        {
            string methodName = "DeleteSubReport";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.deleteSubReports", conn);
                cmdR.Parameters.Add("@report_id", SqlDbType.Int).Value = reportId;
                // If the procedure returns no row, the null scalar converts to 0.
                returnValue = Convert.ToInt32(cmdR.ExecuteScalar());

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Sends the four sub-report fields to the save procedure on a new connection and returns
        /// its scalar result converted to int. Errors are logged and rethrown.
        /// </summary>
        public int SaveSubReport(KSSubReport subReport)
        {
            string methodName = "SaveSubReport";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.saveSubReport", conn);
                cmdR.Parameters.Add("@id", SqlDbType.Int).Value = subReport.Id;
                cmdR.Parameters.Add("@name", SqlDbType.NVarChar).Value = subReport.Name;
                cmdR.Parameters.Add("@report_id", SqlDbType.Int).Value = subReport.ReportId;
                cmdR.Parameters.Add("@connection_id", SqlDbType.Int).Value = subReport.ConnectionId;
                returnValue = Convert.ToInt32(cmdR.ExecuteScalar());

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Deletes a report and its associated package, section, query and schedules.
        /// </summary>
        /// <param name="r">The report to delete.</param>
        /// <returns>Number of rows affected.</returns>
        public int DeleteReport(KSReportDetails r)
        {
            // Only the report's Id is sent. The rest of the passed object is ignored.
            string methodName = "DeleteReport";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.deleteReport", conn);

                cmdR.Parameters.Add("@id", SqlDbType.Int).Value = r.Id;
                // The result is the row count reported by ExecuteNonQuery, which includes rows the
                // procedure removes from other tables unless NOCOUNT is on.
                returnValue = cmdR.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;

        }
        
        /// <summary>
        /// Deletes a report server and its associated reports
        /// </summary>
        /// <param name="r">The report server to delete.</param>
        /// <returns>Number of rows affected.</returns>
        public int DeleteReportServer(KSReportServerDetails r)
        {
            // Only the server's Id is sent. The rest of the passed object is ignored, and the
            // result is the row count from ExecuteNonQuery.
            string methodName = "DeleteReportServer";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.deleteReportServer", conn);

                cmdR.Parameters.Add("@id", SqlDbType.Int).Value = r.Id;
                returnValue = cmdR.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }


        /// <summary>
        /// Records the success or failure of sending a report in the database.
        /// </summary>
        /// <param name="report">The report to record the result for.</param>
        public void UpdateReportStatus(KSOutReport report)
        {
            // No entry message is logged here, though the exit message is. Failures are logged and
            // swallowed, so the caller gets no signal when the status was not recorded.
            string methodName = "UpdateReportStatus";
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.updateReportStatus", conn);

                cmdR.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = report.Id;
                cmdR.Parameters.Add(new SqlParameter("@StatusID", SqlDbType.Int)).Value = report.Status;
                cmdR.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar)).Value = report.Description;
                // The attempt count is written as the caller set it on the report. This method
                // does not increment it.
                cmdR.Parameters.Add(new SqlParameter("@attempts", SqlDbType.Int)).Value = report.SendAttempts;
                // The changed-user parameter is always the fixed value "R" for status updates, not
                // a real user name.
                cmdR.Parameters.Add(new SqlParameter("@changed_user", SqlDbType.NVarChar)).Value = "R";
                cmdR.Parameters.Add(new SqlParameter("@changed_version", SqlDbType.NVarChar)).Value = _ksVersion;

                cmdR.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Gets information about a report connection.
        /// </summary>
        /// <param name="ServerName">The servername to get the information for.</param>
        /// <param name="Database">The database name to get the information for.</param>
        /// <returns>Connection details for the client.</returns>
        public ClientConnection GetReportConnectionDetails(string ServerName, string Database)
        {
            // Returns a new ClientConnection filled from the rows read, with the last row winning
            // for most fields. With no rows, or on an error, which is logged and swallowed, the
            // caller gets the object holding only the fields set before the failure.
            string methodName = "GetReportConnectionDetails";
            ClientConnection conninfo = new ClientConnection();
            SqlDataReader drA = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdR = KSSQLHelper.GetSqlCommand("dbo.getReportConnectionDetails", conn);

                cmdR.Parameters.Add(new SqlParameter("@dsn", SqlDbType.NVarChar)).Value = ServerName;
                cmdR.Parameters.Add(new SqlParameter("@database", SqlDbType.NVarChar)).Value = Database;

                // The server name is sent as @dsn alongside the database name. The procedure
                // decides how the two are matched.
                drA = cmdR.ExecuteReader();
                if (drA.HasRows)
                {
                    using (drA)
                    {
                        while (drA.Read())
                        {
                            conninfo.Id = readInt(drA, "ID", -1);
                            conninfo.Text = readString(drA, "Description", "");
                            conninfo.Epak_id = readInt(drA, "epak_id", -1);
                            conninfo.Dsn = readString(drA, "dsn", "");

                            // The credential block runs only while Username is still null. Once a
                            // row has set it to a non-null value, later rows keep that row's
                            // credentials even though other fields are overwritten. Credentials
                            // are KSCrypt-decoded and then AES-encrypted, the same form
                            // GetReportServerDetails uses for passwords.
                            if (conninfo.Username == null)
                            {
                                conninfo.Username = KSCrypt.DecryptUser(readString(drA, "username", ""));
                                conninfo.Password = KSCrypt.DecryptPassword(readString(drA, "password", ""));
                                //Now encrypt it with AES
                                conninfo.Username = AESCryption.EncryptStringAES(conninfo.Username);
                                conninfo.Password = AESCryption.EncryptStringAES(conninfo.Password);
                            }

                            conninfo.Database = readString(drA, "database", "");
                            conninfo.Server = readString(drA, "servername", "");
                            // dsnless is read as a number rather than a flag, so callers compare
                            // it against numeric values.
                            conninfo.DsnLess = readInt(drA, "dsnless", -1);
                            conninfo.Driver = readString(drA, "driver", "");
                            conninfo.DatabaseType = readString(drA, "odbctype", "");
                            conninfo.DateChar = readString(drA, "date_char", "");
                            conninfo.Alias_char_left = readString(drA, "alias_char_left", "");
                            conninfo.Alias_char_right = readString(drA, "alias_char_right", "");
                            conninfo.As_char = readString(drA, "as_char", "");
                            // Dates are read only when the column holds a value, so a NULL leaves
                            // the object's existing date untouched.
                            if (drA["changed_dt"] != DBNull.Value)
                            {
                                conninfo.ModifiedDate = readDateTime(drA, "changed_dt");
                            }
                            conninfo.ModifiedBy = readString(drA, "changed_user", "");
                            if (drA["created_dt"] != DBNull.Value)
                            {
                                conninfo.CreateDate = readDateTime(drA, "created_dt");
                            }
                            conninfo.CreatedBy = readString(drA, "created_user", "");
                            conninfo.Modified_version = readString(drA, "changed_version", "");
                            conninfo.Created_version = readString(drA, "created_version", "");
                            conninfo.Link_char_left = readString(drA, "link_char_left", "");
                            conninfo.Link_char_right = readString(drA, "link_char_right", "");
                            conninfo.Apiname = readString(drA, "apiname", "");
                            conninfo.ApiUsername = readString(drA, "apiusername", "");
                            // API credentials are copied as stored, with no decoding or encryption
                            // step.
                            conninfo.ApiPassword = readString(drA, "apipassword", "");
                            conninfo.DataProvider = readString(drA, "data_provider", "");
                        }
                    }
                }

            }

            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }

            finally
            {
                if ((drA != null) && (!drA.IsClosed)) { drA.Close(); }//make sure the reader is always closed
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return conninfo;
        }

        /// <summary>
        /// Gets parameters for a report.
        /// </summary>
        /// <param name="outReport">The report whose ReportID and SectionID are used.</param>
        /// <returns>List of Report Parameters that belong to the specified report and section.</returns>
        /// <remarks>Returns the list of report Parameters that belong to the given report and section.</remarks>
        public List<KSReportParameter> GetReportParameters(KSOutReport outReport)
        {
            string methodName = "GetReportParameters";
            List<KSReportParameter> reportParams = new List<KSReportParameter>();
            // A single KSReportParameter is reused for every row and passed to setParameters each
            // time.
            KSReportParameter reportParam = new KSReportParameter();
            SqlDataReader drP = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdP = KSSQLHelper.GetSqlCommand("dbo.getReportParameters", conn);
                cmdP.Parameters.Add(new SqlParameter("@SectionID", SqlDbType.Int)).Value = outReport.Section_Id;
                cmdP.Parameters.Add(new SqlParameter("@ReportID", SqlDbType.Int)).Value = outReport.Report_Id;
                // The section id and the report definition id, not the queue id, select the
                // parameter rows.
                drP = cmdP.ExecuteReader();
                if (drP.HasRows)
                {
                    using (drP)
                    {
                        while (drP.Read())
                        {
                            reportParam.Id = readInt(drP, "param_id", -1);
                            reportParam.Section = readInt(drP, "param_section", -1);
                            reportParam.Section_Id = readInt(drP, "param_section_id", -1);
                            reportParam.Output_Style = readInt(drP, "param_output_style", -1);
                            string reportParamNames = readStringWithoutTrim(drP, "param_names", "");
                            string reportParamTypes = readStringWithoutTrim(drP, "param_types", "");
                            string reportParamDefs = readStringWithoutTrim(drP, "param_defaults", "");
                            string reportParamPrompts = readStringWithoutTrim(drP, "param_prompts", "");
                            string reportParamValues = readStringWithoutTrim(drP, "param_values", "");
                            // The list is replaced, not extended, on each row, so with several
                            // rows only the last row's parameters are returned. An empty string is
                            // passed for the discrete-or-range argument.
                            reportParams = reportParam.setParameters(reportParamNames, reportParamTypes, reportParamDefs, reportParamPrompts, reportParamValues, reportParam, "");
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Errors are only logged. The caller gets an empty list, or the list built from
                // the last row that completed.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if ((drP != null) && (!drP.IsClosed)) { drP.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return reportParams;

        }

        public void ReplaceReportParameters(List<KSReportParameter> parameters, KSOutReport report)
        {
            if (parameters != null && parameters.Count > 0 && !string.IsNullOrEmpty(report.ReportParameters))
            {
                // The map is built once and then checked against every parameter in the list.
                Dictionary<string, string> replacedParams = GetReplacedParams(report.ReportParameters);
                foreach (KSReportParameter param in parameters)
                {
                    KSReportParameter p = new KSReportParameter();
                    foreach (KeyValuePair<string, string> kvp in replacedParams)
                    {
                        // Matching is exact and case-sensitive. The first key that matches, in
                        // dictionary enumeration order, wins and ends the inner loop for this
                        // parameter.
                        if (param.Value.Equals(kvp.Key))
                        {
                            param.Value = kvp.Value;
                            p = param;
                            break;
                        }
                        else if (p != null)
                        {
                            if (p.Value != kvp.Value)
                            {
                                p.Value = kvp.Value;
                            }
                        }
                    }
                }


            }
        }
        private Dictionary<string, string> GetReplacedParams(string parameters)
        {
            Dictionary<string, string> returnParamaters = new Dictionary<string, string>();
            string[] allParams = parameters.Split('\u0001');
            foreach (string param in allParams)
            {
                if (!string.IsNullOrEmpty(param))
                {
                    string[] item = param.Split('\u0004');
                    if (item.Length > 1)
                    {
                        if (!returnParamaters.ContainsKey(item[0]))
                        {
                            returnParamaters.Add(item[0], item[1]);
                        }
                    }
                    else if (!returnParamaters.ContainsKey(item[0]))
                    {
                        returnParamaters.Add(item[0], item[0]);
                    }
                }
            }
            return returnParamaters;
        }
        #region Report Server Login Functions
        /// <summary>
        /// Gets a list of report server definitions from the DB for the specific application
        /// </summary>
        /// <param name="app">The application definition to get the reports for.</param>
        /// <returns>List of report servers for the application.</returns>
        public List<KSReportServerDetails> GetListOfReportServerDefs(KS_Application app)
        {
            // Only the application's UserId is sent, as @loggedInUserID. The application's Id has
            // no effect on which servers come back. Each row fills just Id and Text. Errors are
            // logged and rethrown.
            string methodName = "GetListOfReportServerDefs";
            List<KSReportServerDetails> reportServers = new List<KSReportServerDetails>();
            SqlDataReader drS = null;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // The procedure name refers to SSRS servers, and the rows are mapped onto
                // KSReportServerDetails with only two fields set.
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.getSSRSReportServerDefs", conn);

                cmdS.Parameters.Add("@loggedInUserID", SqlDbType.Int).Value = app.UserId;

                drS = cmdS.ExecuteReader();
                if (drS.HasRows)
                {
                    using (drS)
                    {
                        while (drS.Read())
                        {
                            KSReportServerDetails reportServer = new KSReportServerDetails();
                            reportServer.Id = readInt(drS, "id", -1);
                            reportServer.Text = readString(drS, "description", "");
                            reportServers.Add(reportServer);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                if ((drS != null) && (!drS.IsClosed)) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return reportServers;

        }

        #endregion Report Server Login Functions

        /// <summary>
        /// Duplicates the specified report, inserting all of it's details to a new copy of itself.  This will
        /// create a duplicate report for the target application or into the same application if targetApplicationID
        /// is set to -1.
        /// </summary>
        /// <param name="rpt">The report definition.</param>
        /// <param name="targetApplicationID">The target application ID to duplicate the report into, this can be -1 if it should be in the current application.</param>
        /// <param name="user">The current user.</param>
        /// <returns>The new report's id, -1 on failure.</returns>
        public int DuplicateReport(KSReportDetails rpt, int targetApplicationID, KSUser user)
        {
            // targetApplicationID is forwarded unchanged, including -1, and the procedure decides
            // what -1 means. The user's Id is sent as the acting user for the copy.
            string methodName = "DuplicateReport";
            int returnValue = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.duplicateReport", conn);

                cmd.Parameters.Add("@reportID", SqlDbType.Int).Value = rpt.Id;
                cmd.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
                cmd.Parameters.Add("@userID", SqlDbType.Int).Value = user.Id;
                cmd.Parameters.Add("@applicationID", SqlDbType.Int).Value = targetApplicationID;

                // The value returned is the new report's id. Exceptions are logged and swallowed,
                // which leaves -1.
                returnValue = Convert.ToInt32(cmd.ExecuteScalar());
                // This info message is written only when ExecuteScalar and the conversion both
                // succeed, so any id it logs came from the procedure.
                _logger.Info(_className, methodName, "dbo.duplicateReport call successful. Duplicate Report created, ID = " + returnValue.ToString());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;

        }

        /// <summary>
        /// Gets all monitor report generation that are currently in error.
        /// </summary>
        public List<KSReportGeneration> GetMonitorErrorReportGeneration(int user_id, DateTime startDate, DateTime endDate)
        {
            // Delegates to GetMonitorReportGeneration with the status string "error". There is no
            // try block here, so exceptions from it propagate and this method's exit message is
            // then not logged.
            string methodName = "GetMonitorErrorReportGeneration";
            _logger.EntryMessage(_className, methodName);

            List<KSReportGeneration> resultList = GetMonitorReportGeneration("error", user_id, startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return resultList;
        }

        /// <summary>
        /// Gets all monitor report generation that are pending.
        /// </summary>
        public List<KSReportGeneration> GetMonitorPendingReportGeneration(int user_id, DateTime startDate, DateTime endDate)
        {
            // Delegates with the status string "pending". Exceptions propagate in the same way,
            // skipping the exit message.
            string methodName = "GetMonitorPendingReportGeneration";
            _logger.EntryMessage(_className, methodName);

            List<KSReportGeneration> resultList = GetMonitorReportGeneration("pending", user_id, startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return resultList;
        }

        /// <summary>
        /// Gets all monitor report generation that are completed.
        /// </summary>
        public List<KSReportGeneration> GetMonitorCompletedReportGeneration(int user_id, DateTime startDate, DateTime endDate)
        {
            // Delegates with the status string "completed". Exceptions propagate in the same way,
            // skipping the exit message.
            string methodName = "GetMonitorCompletedReportGeneration";
            _logger.EntryMessage(_className, methodName);

            List<KSReportGeneration> resultList = GetMonitorReportGeneration("completed", user_id, startDate, endDate);

            _logger.ExitMessage(_className, methodName);

            return resultList;
        }


        /// <summary>
        /// Gets all monitor report generation with below status
        /// </summary>
        /// <param name="status">type of records to return: pending, completed, error</param>
        public List<KSReportGeneration> GetMonitorReportGeneration(string status, int user_id, DateTime startDate, DateTime endDate)
        {
            // status is sent as free text in @type. This method does not check it against the
            // three values the wrapper methods pass.
            string methodName = "GetMonitorReportGeneration";
            _logger.EntryMessage(_className, methodName);
            List<KSReportGeneration> resultList = new List<KSReportGeneration>();
            SqlDataReader drS = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // The user id and the inclusive-or-exclusive handling of the date range are left
                // entirely to the procedure.
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.getMonitorReportGeneration", conn);
                cmdS.Parameters.Add("@type", SqlDbType.NVarChar).Value = status;
                cmdS.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                cmdS.Parameters.Add("@startDate", SqlDbType.DateTime).Value = startDate;
                cmdS.Parameters.Add("@endDate", SqlDbType.DateTime).Value = endDate;
                drS = cmdS.ExecuteReader();
                if (drS.HasRows)
                {
                    using (drS)
                    {
                        while (drS.Read())
                        {
                            KSReportGeneration resultItem = new KSReportGeneration();
                            resultItem.Id = readInt(drS, "ID", -1);
                            // Error and SourceID are read as integers and stored as their decimal
                            // string forms on the result item.
                            resultItem.Error = readInt(drS, "Error", -1).ToString();
                            resultItem.ErrorMessage = readString(drS, "ErrorMessage", "");
                            resultItem.Application = readString(drS, "Application", "");
                            resultItem.EventDescription = readString(drS, "EventDescription", "");
                            resultItem.ReportName = readString(drS, "ReportName", "");
                            resultItem.ReportDescription = readString(drS, "ReportDescription", "");
                            resultItem.ReportFile = readString(drS, "ReportFile", "");
                            resultItem.OutputFilename = readString(drS, "OutputFilename", "");
                            // The numeric type is cast to ReportTypes and stored by name. A number
                            // with no matching member is kept as its digits, as enum ToString
                            // does.
                            resultItem.ReportType = ((KSReportDefinitionBase.ReportTypes)(readInt(drS, "Type", -1))).ToString();
                            resultItem.SourceId = readInt(drS, "SourceID", -1).ToString();
                            resultItem.CreateDate = readDateTime(drS, "Created");
                            resultItem.ModifiedDate = readDateTime(drS, "Changed");
                            resultItem.ModifiedBy = readString(drS, "ChangedBy", "");
                            // CreatedBy is taken from the Username column, not from a created-user
                            // column.
                            resultItem.CreatedBy = readString(drS, "Username", "");
                            resultItem.Complete = readBoolean(drS, "Complete", false);
                            resultList.Add(resultItem);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The full exception text is logged, and the exception is then rethrown to the
                // caller.
                _logger.Error(_className, methodName, ex.ToString());
                throw ex;
            }
            finally
            {
                if ((drS != null) && (!drS.IsClosed)) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return resultList;
        }

        /// <summary>
        /// Updates the a report delivery type based on the type.
        /// </summary>
        /// <param name="reportDelivery">The monitor row to update.</param>
        /// <param name="type">Type of the monitor row.</param>
        /// <param name="user">The current user.</param>
        public int UpdateReportDeliveryMonitorRow(KSReportGeneration reportDelivery, int type, KSUser user)
        {
            // The row is identified by reportDelivery.Id and the given type. The only other fields
            // sent from the row object are Complete and OutputFilename, and the acting user's Id
            // and UserName go to separate parameters.
            string methodName = "UpdateReportDeliveryMonitorRow";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // The first value the procedure returns is converted to int and returned. Errors
                // are logged and rethrown.
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.saveUpdateMonitorRow", conn);
                cmdS.Parameters.Add("@id", SqlDbType.Int).Value = reportDelivery.Id;
                cmdS.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmdS.Parameters.Add("@complete", SqlDbType.Bit).Value = reportDelivery.Complete;
                cmdS.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                cmdS.Parameters.Add("@changed_user", SqlDbType.NVarChar).Value = user.UserName;
                cmdS.Parameters.Add("@printfilename", SqlDbType.NVarChar).Value = reportDelivery.OutputFilename;
                returnValue = Convert.ToInt32(cmdS.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Deletes a report generation record
        /// </summary>
        /// <param name="idsToDelete">List of ID's to delete</param>
        public int DeleteReportGenerationRecords(string idsToDelete)
        {
            string methodName = "DeleteReportGenerationRecords";
            int returnValue = -1;
            SqlConnection conn = null;

            try
            {
                _logger.EntryMessage(_className, methodName);

                // Blank or null input is rejected before any connection is opened. The generic
                // Exception raised here is logged and rethrown like any other failure.
                if (string.IsNullOrWhiteSpace(idsToDelete))
                {
                    throw new Exception("The Id is not a valid number.");
                }

                // The input is a comma-separated list: "4,9" gives table rows 4 and 9. Each piece
                // goes through Convert.ToInt32, so an empty piece from "4,,9" or a non-number
                // throws FormatException before the procedure runs.
                List<string> reportIdToDelete = idsToDelete.Split(',').ToList();

                DataTable dtIdsToDelete = new DataTable();
                // Split always returns at least one element, so this test always passes once the
                // blank check has succeeded.
                if (reportIdToDelete.Count() > 0)
                {
                    //The table columns will match the value of the type column getting passed to the stored procedure
                    dtIdsToDelete.Columns.Add("id", typeof(int));
                    for (int i = 0; i < reportIdToDelete.Count(); i++)
                    {
                        dtIdsToDelete.Rows.Add(Convert.ToInt32(reportIdToDelete[i]));
                    }
                }

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // The connection is opened only after every id has been parsed, so bad input never
                // reaches the database.
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteReportGeneration", conn);

                // Passing a DataTable through AddWithValue makes the parameter table-valued, so
                // all ids reach the procedure in one call. Its single int column must line up with
                // the table type the procedure declares.
                cmd.Parameters.AddWithValue("@idsToDelete", dtIdsToDelete);
                // The result is the row count from ExecuteNonQuery, or -1 when the procedure turns
                // row counts off.
                returnValue = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Retries a report, distribution, or schedule in a row in an error state for send to monitor.
        /// </summary>
        /// <param name="reportMonitorId">Id of the monitor row.</param>
        /// <param name="type">Type of the monitor row.</param>
        /// <param name="user">The current user.</param>
        public int RetryReportMonitorRow(int reportMonitorId, int type, KSUser user)
        {
            // Sends the monitor row id, its type and the acting user's id, and returns the
            // procedure's scalar result converted to int. Errors are logged and rethrown.
            string methodName = "RetryReportMonitorRow";
            int returnValue = -1;
            SqlConnection conn = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmdS = KSSQLHelper.GetSqlCommand("dbo.retryMonitorRow", conn);
                cmdS.Parameters.Add("@id", SqlDbType.Int).Value = reportMonitorId;
                cmdS.Parameters.Add("@type", SqlDbType.Int).Value = type;
                cmdS.Parameters.Add("@user_id", SqlDbType.Int).Value = user.Id;
                returnValue = Convert.ToInt32(cmdS.ExecuteScalar());
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the report status for all reports contained in a package.
        /// </summary>
        /// <param name="PackageId">ID of the package containing the reports</param>
        /// <returns>
        /// Datatable - Columns: ID, Name, Status (0=Pending, 1=Generated, 2=Delivered),
        /// StatusDescription, PrintFileName, Description, ReportServerId, IsSSRS, Application</returns>
        public DataTable GetReportStatusByPackageId(int PackageId)
        {
            // Loads the procedure's result straight into a DataTable, so the columns are whatever
            // the procedure returns. With no rows, the table is empty and has no columns. On an
            // error, which is logged and swallowed, the caller gets an empty table or whatever was
            // loaded before the failure.
            string methodName = "GetReportStatusByPackageId";
            DataTable result = new DataTable();
            SqlDataReader drS = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getReportStatusByPackageId", conn);
                cmd.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int)).Value = PackageId;
                drS = cmd.ExecuteReader();
                if (drS.HasRows)
                {
                    // DataTable.Load reads the reader to its end. The finally block still closes
                    // the reader afterwards.
                    result.Load(drS);
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if (drS != null) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return result;
        }

        public Dictionary<int, List<KSReportParameter>> GetChartsByQueryId(int queryId)
        {
            // Builds a map from each row's param_id to the parameter list that setParameters
            // derives from that row's five parallel strings. Errors are logged and swallowed.
            string methodName = "GetChartsByQueryId";
            Dictionary<int, List<KSReportParameter>> results = new Dictionary<int, List<KSReportParameter>>();
            SqlDataReader drS = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.getChartsByQueryId", conn);
                cmd.Parameters.Add(new SqlParameter("@query_id", System.Data.SqlDbType.Int)).Value = queryId;
                drS = cmd.ExecuteReader();
                if (drS.HasRows)
                {
                    using (drS)
                    {
                        while (drS.Read())
                        {
                            // Unlike GetReportParameters, a fresh KSReportParameter and list are
                            // created for each row, so every entry has its own list.
                            List<KSReportParameter> parameters = new List<KSReportParameter>();
                            KSReportParameter reportParameter = new KSReportParameter();
                            reportParameter.Id = readInt(drS, "param_id", -1);
                            string paramaterNames = readStringWithoutTrim(drS, "param_names", "");
                            string parameterTypesDB = readStringWithoutTrim(drS, "param_types", "");
                            string paramDefaults = readStringWithoutTrim(drS, "param_defaults", "");
                            string paramPrompts = readStringWithoutTrim(drS, "param_prompts", "");
                            string paramValues = readStringWithoutTrim(drS, "param_values", "");
                            // An empty string is passed for the discrete-or-range argument, as in
                            // GetReportParameters.
                            parameters = reportParameter.setParameters(paramaterNames, parameterTypesDB, paramDefaults, paramPrompts, paramValues, reportParameter, "" );
                            // Dictionary.Add throws on a repeated param_id. Because the catch only
                            // logs, the caller then receives only the entries added before the
                            // duplicate.
                            results.Add(reportParameter.Id, parameters);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                if ((drS != null) && (!drS.IsClosed)) { drS.Close(); }
                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }
            return results;
        }

    }
}
