using KSContracts;
using KSDAO;
using MitaVel;
using KSEnum;
using KSLogger;
using System;
using System.Data;
using System.Linq;

namespace KSClientDAO
{
	public class SubscriberMapSync
	{
        private IKSLogger _logger;
        private string _className = string.Empty;

        /// <summary>
        /// Intializes the logger
    /// </summary>
        public SubscriberMapSync()
        {
            _className = this.GetType().Name;
            _logger = KSLoggerFactory.getInstance().getKSLogger(Category.ClientDAO.ToString());
        }

        /// <summary>
    /// Intializes with the logger
    /// </summary>
    /// <param name="logger">KSLogger object from the portal or service side.</param>
    public SubscriberMapSync (IKSLogger logger)
        {
            _className = "SubscriberMapSync";
            _logger = logger;
        }

        /// <summary>
        /// Perform Subscriber Mapping Sync from Database column based on the mapping details provided.
        /// </summary>
        /// <param name="subscriberMapping">
        /// Object which has:
        /// SubscriberMappingId - Subscriber mapping Id from dbo.m_subscribermapping
        /// Query - Query object based on queryId selected by Client. Even if SqlOverride flag is true, the actual column for subscriber mapping is pulled from the Query object.
        /// </param>
        /// <returns>Count of Records affected</returns>
        public int SubscriberMappingSync(SubscriberMapping subscriberMapping, SubscriberUser userGroup)
        {
            // -1 is returned only if no count was produced; any failure is rethrown, so callers
            // normally see the sync count.
            int totalRecordsAffected = -1;
            var methodName=nameof(SubscriberMappingSync);
            try
            {
                _logger.EntryMessage(_className, methodName);
                //Value calling from Service, so get the previously stored mapping
                QueriesDAO queriesDao = new QueriesDAO(_logger);
                // The query is reloaded from storage, replacing what the caller passed in.
                subscriberMapping.Query = queriesDao.GetQueryDetails(subscriberMapping.Query);

                DbDataReader dbSource = new DbDataReader();
                // The override text is used when the flag is set; the connection always comes from
                // the stored query.
                dbSource.SqlText = subscriberMapping.Query.SqlOverride ? subscriberMapping.Query.SqlOverrideText : subscriberMapping.Query.SqlText;
                dbSource.ConnectionId = subscriberMapping.Query.ConnectionId;

                DbDataReaderDAO dbDataReaderDAO = new DbDataReaderDAO(_logger);
                bool isDateTime = false;
                DataTable data = dbDataReaderDAO.GetData(dbSource, isDateTime);


                SubscriberDAO subscriberDAO = new SubscriberDAO(_logger);
                // The mapping is saved before users are synced, so it persists even if the sync
                // then throws.
                subscriberDAO.SaveSubscriberMapping(subscriberMapping,userGroup);
                totalRecordsAffected = subscriberDAO.SyncSubscriberUsersUsingMapping(data, subscriberMapping, userGroup);

            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex.ToString());
                // Rethrowing with "throw ex" resets the stack trace to this method.
                throw ex;
            }
            finally
            {
                _logger.ExitMessage(_className, methodName);
            }
            return totalRecordsAffected;
        }
	}
}
