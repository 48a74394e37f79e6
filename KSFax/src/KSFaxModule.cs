/*
 * Provides a fax module as one shared KSModule instance named "Fax"; its operation only logs an
 * entry message and it reports no pending work.
 */
namespace KSFax {
    using System;
    using System.Threading;
    using KSModule;
    using KSLogger;

    public class KSFaxModule : global::KSModule.KSModule {
        private static global::KSModule.KSModule module;
        
        protected KSFaxModule(int id, ILicenseValidator licenseValidator) 
            : base(id, "Fax", licenseValidator) {

        }

        /// <summary>
        /// Only the first call's id and licenseValidator are used; later calls return that same
        /// instance.
        /// </summary>
        public static global::KSModule.KSModule getInstance(int id, ILicenseValidator licenseValidator) {
            // Casting to object makes this a plain reference check, bypassing any overloaded == on
            // KSModule.
            if ((object)module == null) {
                module = new KSFaxModule(id, licenseValidator);
            }
            return module;
        }

        public override void invokeOperation(CancellationToken token) {
            String methodName = "invokeOperation";
            logger.Info(_className, methodName, "In KSFax " + methodName);
        }

        public override bool HasPendingItems() {
            // Always false, so callers never see queued fax work.
            return false;
        }
                
        public override void shutdown() {
            
        }
    }
}
