using KSContracts;

namespace KSClientDAO
{
    public class KSClientBase
    {
        #region Protected Fields
        /// <summary>
        /// Class Name to be used in the Base class methods
        /// </summary>
        protected string _className;

        /// <summary>
        /// Logger object to be used in the Application and Service Layer
        /// </summary>
        protected IKSLogger _logger;
        #endregion

        public KSClientBase(IKSLogger logger)
        {
            // A null logger falls back to the shared ClientDAO category logger, so subclasses can
            // always use _logger.
            _logger = logger == null ? KSLogger.KSLoggerFactory.getInstance().getKSLogger(KSLogger.Category.ClientDAO.ToString()) : logger;
        }
    }
}
