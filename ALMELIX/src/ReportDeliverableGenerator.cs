using KSDAO;
using MitaVel;
using KSEnum;
using TorroTec;
using System;
using System.Data.OleDb;

namespace ALMELIX
{
    /// <summary>
    /// Class to generate the report out files based on the reports configurations.
    /// </summary>
    public class ReportDeliverableGenerator : DeliverableGeneratorBase
    {
        #region Members
        /// <summary>
        /// Report info
        /// </summary>
        public KSReportDetails ReportInfo;
        /// <summary>
        /// Class name constant to use in the logger
        /// </summary>
        private readonly string _className;
        /// <summary>
        /// ALMELIX Data access object
        /// </summary>
        private KSDBDAO _almelixDAO;
        /// <summary>
        /// Temporary report name
        /// </summary>
        private string tempReportName = string.Empty;
        /// <summary>
        /// Character for separate database items constant
        /// </summary>
        public const char DB_SEPARATOR = '\u0001';
        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ReportDeliverableGenerator()
        {
            _className = "ReportDeliverableGenerator";
            _almelixDAO = new KSDBDAO(logger);
        }

        #region Private methods

        /// <summary>
        /// Create Attachment
        /// </summary>
        /// <param name="outReport">Out report to attach</param>
        private void CreateAttachment(KSOutReport outReport)
        {
            var methodName = "CreateAttachment";
            logger.EntryMessage(_className, methodName);

            try
            {
                var newAttachment = new Attachment();

                // set attachment properties
                newAttachment.Section = outReport.Section;
                newAttachment.Section_ID = outReport.Section_Id;
                newAttachment.Package_ID = outReport.Package_Id;
                newAttachment.Report_ID = outReport.Report_Id;
                // This reads the name set by BuildOutReport, so it must run after that call for
                // the same report.
                newAttachment.FileName = tempReportName;
                newAttachment.ModifiedDate = outReport.ModifiedDate;
                newAttachment.ModifiedBy = outReport.ModifiedBy;
                newAttachment.CreateDate = outReport.CreateDate;
                newAttachment.CreatedBy = outReport.CreatedBy;
                newAttachment.Modified_version = outReport.Modified_version;
                newAttachment.Created_version = outReport.Created_version;

                // save attachment
                _almelixDAO.CreateAttachment(newAttachment);

                // The attachment is only added to the execution context after the save call
                // returns without throwing.
                ExecutionContext.Reports.Add(newAttachment);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }

        /// <summary>
        /// Builds an instance of the KSOutReport class
        /// </summary>
        /// <returns>Returns an instance of the KSOutReport class</returns>
        private KSOutReport BuildOutReport()
        {
            var methodName = "BuildOutReport";
            // Created before the try block, so a failure part way through still returns a partly
            // filled report rather than null.
            var outReport = new KSOutReport();

            logger.EntryMessage(_className, methodName);

            try
            {
                // build out report
                outReport.IsComplete = false;
                outReport.Status = (int)DeliverableStatus.NEW;
                outReport.Description = string.Empty;
                outReport.Section = AppEvent.Section;
                outReport.Section_Id = AppEvent.SectionID;
                outReport.Package_Id = ExecutionContext.CurrentPackage.Id;
                outReport.Report_Id = ReportInfo.Id;

                // fill the temp report name
                if (!string.IsNullOrEmpty(ReportInfo.PrintFileName))
                {
                    // The printed name goes through text substitution against the current result
                    // set before the extension is appended, so it can differ per data row.
                    tempReportName = string.Format("{0}{1}", ExecutionContext.SubstituteText(ReportInfo.PrintFileName, ExecutionContext.ResultDataSetIndex, -1, true, false), ReportInfo.ReportNameExtension);
                }
                else
                {
                    // With no configured print name, the name is built from the report text, a
                    // timestamp and the package id, e.g. "Sales_20240101093000_42.pdf" for package
                    // 42 with a ".pdf" extension.
                    tempReportName = ReportInfo.Text + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + ExecutionContext.CurrentPackage.Id.ToString() + ReportInfo.ReportNameExtension;

                }

                // The stored path joins the attachment folder and the name directly, so the folder
                // value has to carry its own trailing separator.
                outReport.PrintFileName = ExecutionContext.AttachmentPath + tempReportName;
                outReport.DatabaseType = ReportInfo.DatabaseType;

                outReport.CreatedBy = DB_USER;
                outReport.CreateDate = CREATED_MODIFIED_DATE;
                outReport.ModifiedBy = DB_USER;
                outReport.ModifiedDate = CREATED_MODIFIED_DATE;
                outReport.Created_version = KS_VERSION;
                outReport.Modified_version = KS_VERSION;

                // build report parameters
                outReport.ReportParameters = BuildReportParameters();
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            // Callers may get a report with missing fields, because errors inside the build are
            // only logged.
            return outReport;
        }

        /// <summary>
        /// Builds the report parameters
        /// </summary>
        /// <returns>Returns a string with the report parameters for the DB field</returns>
        private string BuildReportParameters()
        {
            var methodName = "BuildReportParameters";
            logger.EntryMessage(_className, methodName);
            string finalParamString = string.Empty;

            try
            {
                if (ReportInfo.ReportParameters != null && ReportInfo.ReportParameters.Count > 0)
                {
                    ReportInfo.ReportParameters.ForEach(reportParam =>
                   {
                       string paramValue = ExecutionContext.SubstituteValuesFromResponse(reportParam.Value,
                           ExecutionContext.ResultDataSetIndex, false, false);

                       // The comparison ignores case, so a substitution that only changes letter
                       // case counts as unchanged.
                       if (!reportParam.Value.Equals(paramValue, StringComparison.CurrentCultureIgnoreCase))
                       {
                           finalParamString += string.Format("{0}{1}{2}{3}", reportParam.Value, '\u0004', paramValue, DB_SEPARATOR);
                       }
                       else
                       {
                           // An unchanged value is stored alone, and every entry, the last
                           // included, ends with DB_SEPARATOR.
                           finalParamString += reportParam.Value + DB_SEPARATOR;
                       }
                   });
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            // Returns an empty string when there are no parameters or when building them fails.
            return finalParamString;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Generates a report deliverable
        /// </summary>
        /// <param name="Subscriber">Subscriber object to create the out report</param>
        public override void GenerateDeliverable(SubscriberBase Subscriber)
        {
            var methodName = "GenerateDeliverable";
            logger.EntryMessage(_className, methodName);

            try
            {
                // build out report
                var outReport = BuildOutReport();

                // generate out report
                _almelixDAO.CreateOutReport(outReport);

                // create report attachment for the email
                CreateAttachment(outReport);

                // Set even if the attachment step failed, because CreateAttachment logs its own
                // errors without rethrowing.
                ExecutionContext.ReportDeliverableCreated = true;
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
        }
        #endregion
    }
}
