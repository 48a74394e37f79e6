/*
 * Base for chart builders that turn a query result and a packed parameter string into chart JSON.
 * A subclass stores its query and parameters, sets _className for its log entries, and in
 * BuildChart calls ParseToChartParameters and then ExecuteQuery before serializing. Both helpers
 * log entry and exit. On any exception they log the error and rethrow it, so no exit message is
 * written on failure.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace KSClientDAO.Charts
{
    public abstract class ChartBuilder
    {
        protected IKSLogger _logger;
        protected string _className;

        public ChartBuilder(IKSLogger logger)
        {
            // Subclass constructors overwrite this after the base constructor runs, so their log
            // entries carry their own name.
            _className = "ChartBuilder";
            _logger = logger;
        }

        public abstract string BuildChart();

        protected ChartParameters ParseToChartParameters(string chartParameters)
        {
            string method = "ParseToChartParameters";
            _logger.EntryMessage(_className, method);
            ChartParameters chartParms = null;
            try
            {
                // Entries are separated by two (char)1 characters, and any single (char)1 left
                // inside an entry is stripped below. A null string throws here, and the exception
                // is logged and rethrown.
                string[] parms = chartParameters.Split(new string[] { (Convert.ToString((char)1) + Convert.ToString((char)1)) }, StringSplitOptions.None);
                JObject jObject = new JObject();

                for (int i = 0; i < parms.Length; i++)
                {
                    // An entry like "{Title}{Sales}" splits into ["Title", "Sales"], and empty
                    // pieces between braces are dropped.
                    string[] properties = parms[i].Replace(Convert.ToString((char)1), "").Split(new char[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries);

                    // Entries with fewer than two parts are skipped, and parts past the second are
                    // ignored. A repeated name makes JObject.Add throw.
                    if (properties.Length > 1)
                        jObject.Add(new JProperty(properties[0], properties[1]));
                }

                chartParms = jObject.ToObject<ChartParameters>();
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method, ex);
                throw ex;
            }
            _logger.ExitMessage(_className, method);
            return chartParms;
        }

        protected DataTable ExecuteQuery(Query query)
        {
            string method = "ExecuteQuery";
            _logger.EntryMessage(_className, method);
            DataTable schemaTable = null;
            try
            {
                DbDataReader dbReader = new DbDataReader();
                // The override text is used instead of SqlText only when SqlOverride is true.
                dbReader.SqlText = query.SqlOverride ? query.SqlOverrideText : query.SqlText;
                dbReader.ConnectionId = query.ConnectionId;
                DbDataReaderDAO dbReaderDAO = new DbDataReaderDAO(_logger);

                schemaTable = dbReaderDAO.GetData(dbReader, false);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, method, ex);
                throw ex;
            }
            _logger.ExitMessage(_className, method);
            return schemaTable;
        }
    }
}
