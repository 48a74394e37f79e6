using MitaVel;
using TorroTec;
using System;
using System.Configuration;
using System.Threading;
using KSLogger;
using KSConnectionsConfiguration;

namespace ALMELIX
{
    public abstract class DeliverableGeneratorBase
    {
        /// <summary>
        /// Holds runtime connection info
        /// </summary>
        public ConnectionsHolder ConnectionHolder { get; set; }

        /// <summary>
        /// Currect event execution context, holds runtime variable informatio
        /// </summary>
        public EventExecutionContext ExecutionContext { get; set; }

        /// <summary>
        /// App event from kernel
        /// </summary>
        public Event AppEvent { get; set; }

        /// <summary>
        /// Current delivewrable type from kernel
        /// </summary>
        public DeliverableTypes DeliverableType { get; set; }

        /// <summary>
        /// The cancelation token for all parallel loops in the execution process
        /// </summary>
        public CancellationToken CancelToken { get; set; }

        /// <summary>
        /// Captured once, when the generator is constructed.
        /// </summary>
        public DateTime CREATED_MODIFIED_DATE = DateTime.Now;

		/// <summary>
		/// Throws at construction if the "Version" app setting is absent.
		/// </summary>
		public string KS_VERSION = ConfigurationManager.AppSettings["Version"].ToString();

        /// <summary>
        /// Field initialisers run in declaration order, and the const DB_USER is a compile-time
        /// value, so it is available here.
        /// </summary>
        protected KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger(DB_USER);

        public const string DB_USER = "DB";

		protected DeliverableGeneratorBase()
        {
		}

        /// <summary>
        /// Implementations catch and log their own exceptions instead of throwing.
        /// </summary>
        public abstract void GenerateDeliverable(SubscriberBase Subscriber);
    }
}
