/*
 * Runs the copy work as a module. Each invocation records its status, loads the pending copy
 * records, groups them by application and hands each group to its own AppFileCopyExecutor on a
 * separate task, then waits for all of them. getInstance keeps one shared instance in a static
 * field, and shutdown and invokeOperation write status through it. The attempt limit read at
 * construction is used both to load records and to count pending ones in HasPendingItems.
 */
namespace VelriNix
{
    using MitaVel;
    using KSModule;
    using KSLogger;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Rebex;
    using KSEnum;
    using System.Configuration;
    using KSDAO;
    using GarbeTec;
    using System.Reflection;

    public class VelriNixModule : KSModule
    {
        #region members
        /// <summary>
        /// Shared instance, created once by getInstance.
        /// </summary>
        private static KSModule module;
        private CopyDAO _copyDao;
        private UtilityDAO _utilityDao;
        /// <summary>
        /// Read when the instance is created; a missing AttachmentPath setting makes ToString throw
        /// before the constructor body and its catch run. Relative attachment names are appended to
        /// this folder.
        /// </summary>
        readonly string _fileAttachmentPath = StringUtility.GetFolderWithBackslash(ConfigurationManager.AppSettings["AttachmentPath"].ToString());
        private int _moduleID;
        /// <summary>
        /// Attempt limit from CopyMaxAttempts, or 1 when that setting is missing or non-numeric.
        /// </summary>
        private int _maxAttempts;
        private static readonly string[] _validImageExtensions = { "com:", "wfh:", "wof:" };

        #endregion

        #region ctor

        public VelriNixModule(int id, ILicenseValidator licenseValidator)
            :
            base(id, "Copy", licenseValidator)
        {
            const string methodName = "VelriNixModule";
            try
            {
                // The key is set on Rebex's static Licensing class before any Ftp or Sftp object
                // is created.
                Licensing.Key = ConfigurationManager.AppSettings["RebexLicenceKey"].ToString();
                _moduleID = id;
                _copyDao = new CopyDAO(logger);
                _utilityDao = new UtilityDAO(logger);

                if (!Int32.TryParse(_utilityDao.GetParamSettingsByKey("CopyMaxAttempts"), out _maxAttempts))
                {
                    _maxAttempts = 1;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the instance still exists even if the
                // DAOs or the limit were not set.
                logger.Error(_className, methodName, ex);
            }
        }

        #endregion

        #region methods

        static public KSModule getInstance(int id, ILicenseValidator licenseValidator)
        {
            // Later calls return the first instance and ignore their id and licenseValidator
            // arguments.
            if (module == null)
            {
                module = new VelriNixModule(id, licenseValidator);
            }
            return module;
        }

        public override void shutdown()
        {
            MitaVel.Status moduleStatus = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Shutdown.ToString());
            _utilityDao.UpdateStatus(moduleStatus);
            logger.Debug(_className, "shutdown", "Updated the status of Copy module to Shutdown");
        }

        /// <summary>
        /// Method to perform the stuff of Copy Module
        /// </summary>
        public override void invokeOperation(CancellationToken token)
        {
            const string methodName = "invokeOperation - VelriNix Module";

            logger.Debug(_className, methodName, "Operation invocation for Copy Module");
            logger.EntryMessage(_className, methodName);

            var moduleStatus = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Invoked.ToString());
            _utilityDao.UpdateStatus(moduleStatus);

            // A missing entitlement is logged. The method leaves early here only if cancellation
            // is also requested; otherwise processing continues.
            if (!base.ValidateEntitlement(EntitlementsEnum.Service_Generate_Copy_File))
            {
                logger.Error(
                    _className,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    String.Format("The entitlement {0} is not allowed in current license!", EntitlementsEnum.Service_Generate_Copy_File));
                if (token.IsCancellationRequested)
                {
                    logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                    token.ThrowIfCancellationRequested();
                }

            }

            try
            {
                //Update module status
                moduleStatus = module.getModuleStatus(_moduleID, KSModuleStatusEnum.Running.ToString());
                _utilityDao.UpdateStatus(moduleStatus);
                logger.Debug(_className, methodName, "Updated the Status of Copy Module");

                var taskList = new List<Task>();

                var fileList = new CopyDAO(logger).GetListOfCopyFiles(_maxAttempts);
                logger.Info(_className, methodName, String.Format("Processing {0} pending copies.", fileList.Count));
                // _token, not the token parameter, is checked here.
                if (!_token.IsCancellationRequested)
                {
                    if (fileList != null && fileList.Any())
                    {
                        // One task per distinct application: records for applications 3, 3 and 7
                        // give two tasks. Records of one application are copied in order, and
                        // different applications run in parallel.
                        int[] products = fileList.Select(file => file.Application.Id).Distinct().ToArray();
                        for (int i = 0; i < products.Length; i++)
                        {
                            // Declared inside the loop so that each task's lambda captures its own
                            // application id.
                            int appId = products[i];
                            if (token.IsCancellationRequested)
                            {
                                logger.Info(_className, methodName, "Cancellation has been requested so exiting the process");
                                break;
                            }
                            var appFileList = fileList.Where(file => file.Application.Id == appId).ToList();

                            // If the token is cancelled before a task starts, that task is
                            // cancelled and Task.WaitAll throws an AggregateException, which the
                            // catch below logs.
                            taskList.Add(Task.Factory.StartNew(() =>
                                {
                                    new AppFileCopyExecutor(logger, _utilityDao).CopyFiles(appId, appFileList, _fileAttachmentPath, token);
                                }, token));
                        }
                        //wait for all the tasks
                        Task.WaitAll(taskList.ToArray());
                        taskList.Clear();
                    }
                    else
                    {
                        logger.Debug(_className, methodName, "No records to process");
                    }
                }
            }
            catch(Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }    
            logger.ExitMessage(_className, methodName);
        }

        public override bool HasPendingItems()
        {
            // Passes the same limit that invokeOperation uses to load records.
            return _copyDao.CountPendingCopyFiles(_maxAttempts) > 0;
        }

        #endregion
    }

}
