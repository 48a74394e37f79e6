/*
 * Provides the "Engine" module as one lazily created instance whose operation only writes a log
 * entry. getInstance builds and caches it in a static field; shutdown does nothing and
 * HasPendingItems always reports no pending work.
 */
using System;
using System.Threading;

namespace KSEngine
{
    public class KSEngineModule : KSModule.KSModule
    {
        private static KSModule.KSModule module;

        protected KSEngineModule(int id, KSModule.ILicenseValidator licenseValidator)
              : base(id, "Engine", licenseValidator)
        {
            return;
        }

        /// <summary>
        /// After the first call, id and licenseValidator are ignored and the cached instance is
        /// returned.
        /// </summary>
        public static KSModule.KSModule getInstance(int id, KSModule.ILicenseValidator licenseValidator)
        {
            if (module == null)
            {
                module = new KSEngineModule(id, licenseValidator);
            }

            return module;
        }

        public override void shutdown()
        {
            return;
        }

        public override void invokeOperation(CancellationToken token)
        {
            String funcName = "invokeOperation";

            try
            {
                logger.Info(_className, funcName, "In KSEngine " + funcName);
            }
            catch (Exception ex)
            {
                // A failure while logging is itself logged as a stack trace, not rethrown.
                logger.Error(_className, funcName, ex.StackTrace.ToString());
            }

            return;
        }

        public override bool HasPendingItems()
        {
            return false;
        }
    }
}
