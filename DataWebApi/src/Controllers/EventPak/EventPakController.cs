/*
 * Exposes HTTP endpoints for event-pak data: uploading files, which are saved to a configured
 * folder and imported through EventPakBuilder, reading and saving event-pak information, listing
 * applications and folders, and migrating or exporting application data. Each action logs entry,
 * calls a DAO inside a try block and turns any exception into a 500 response whose body is the
 * exception message. Two KSEventPakDAO instances are built with different names and shared across
 * actions. The builder receives both of them plus the application DAO, so uploads and warning
 * queries work through the same objects.
 */
using KSContracts.KSDAO;
using KSDAO;
using MitaVel;
using KSEventPak;
using KSLogger;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using Newtonsoft.Json.Linq;
using GarbeTec;

namespace DataWebApi.Controllers.EventPak
{
    [RoutePrefix("eventPak")]
    public class EventPakController : ApiController
    {
        /// <summary>
        /// Logger handed to every DAO and to the builder, so their messages and the controller's go
        /// to the same named log.
        /// </summary>
        private readonly KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
        /// <summary>
        /// Bound to "KS_Epak"; used for GetEPakInformation, the application list and the cleanup
        /// before export.
        /// </summary>
        private readonly KSEventPakDAO epakDao;
        /// <summary>
        /// Bound to "KS_Object"; used for GetEventPakInfo, saving and warnings, so reads and writes
        /// of the same kind go through one instance.
        /// </summary>
        private readonly KSEventPakDAO epakObjectDao;
        private readonly IApplicationDAO _appDao;
        private readonly string className;
        /// <summary>
        /// Folder that uploaded files are written to before they are imported.
        /// </summary>
        private readonly string pathToLoadFiles;
        /// <summary>
        /// Imports a saved file into the database; its DbSchemaWarnings list is also appended in
        /// GetEventPakWarnings.
        /// </summary>
        private EventPakBuilder _eventPakBuilder;

        public EventPakController()
        {
            className = this.GetType().Name;
            epakDao = new KSEventPakDAO(logger, "KS_Epak");
            epakObjectDao = new KSEventPakDAO(logger, "KS_Object");
            // AppSettings returns null for a missing key, so without "EpakFilePath" the ToString
            // call throws and the controller cannot be constructed.
            pathToLoadFiles = ConfigurationManager.AppSettings["EpakFilePath"].ToString();
            _appDao = new KSApplicationsDAO(logger);
            // Created last because it takes both event-pak DAOs and _appDao as arguments.
            _eventPakBuilder = new EventPakBuilder(logger, epakDao, epakObjectDao, _appDao);
        }

        [HttpPost]
        [Route("uploadFile")]
        public IHttpActionResult UploadFile()
        {
            string name = "UploadFile"; logger.EntryMessage(className, name);

            try
            {
                // When the multipart request holds no files, the action answers 200 with a false
                // pair rather than an error.
                if (HttpContext.Current.Request.Files.AllKeys.Any())
                {
                    int uploadedFiles = 0;
                    string rootFolder = pathToLoadFiles;
                    // A non-empty string from FileDirectoryExists is logged as an error, but the
                    // upload still goes on to save into rootFolder.
                    string fileLocation = FileOperations.FileDirectoryExists(rootFolder);
                    if (!string.IsNullOrEmpty(fileLocation))
                    {
                        logger.Error(className, name, fileLocation);
                    }

                    var files = HttpContext.Current.Request.Files;
                    // Starts as the default pair, with Key false and Value null, and is
                    // overwritten by each import, so after the loop it holds only the outcome of
                    // the last non-empty file.
                    KeyValuePair<bool, string> result = new KeyValuePair<bool, string>();
                    for (int i = 0; i <= files.Count - 1; i++)
                    {
                        HttpPostedFile file = files[i];
                        // Zero-length parts are skipped and are neither saved nor counted.
                        if (file.ContentLength > 0)
                        {
                            // Path.GetFileName drops any directory part of the client-supplied
                            // name, so the file is placed directly in rootFolder.
                            string filePath = string.Format("{0}\\{1}", rootFolder, Path.GetFileName(file.FileName));
                            file.SaveAs(filePath);
                            uploadedFiles++;

                            // Each file is imported right after it is saved, inside the loop,
                            // rather than after all files are written.
                            result = _eventPakBuilder.BulkDataKSEFileToDatabase(filePath);
                        }
                    }

                    // Success needs at least one non-empty file and a true Key from the last
                    // import; for example, three files whose last import fails report failure even
                    // though uploadedFiles is 3. If every file was empty, result is still the
                    // default, so the message is "Upload Failed " followed by nothing from the
                    // null Value.
                    if (uploadedFiles > 0 && result.Key)
                    {
                        return Ok(new KeyValuePair<bool, string>(true, uploadedFiles.ToString() + " File(s) Uploaded Successfully"));
                    }
                    else
                    {
                        return Ok(new KeyValuePair<bool, string>(false, "Upload Failed " + result.Value));
                    }
                }
                else
                {
                    return Ok(new KeyValuePair<bool, string>(false, "No file found to upload."));
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.Message);
                // The exception message becomes the plain-text body of a 500 response, the same
                // conversion every action here uses.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
        }

        [Route("getEPakInformation")]
        [HttpGet]
        public IHttpActionResult GetEPakInformation(HttpRequestMessage request)
        {
            string name = "GetEPakInformation"; logger.EntryMessage(className, name);
            // The empty KSEPak is replaced by the DAO result; a failure throws, so the empty
            // object is never returned.
            KSEPak eventPak = new KSEPak();
            try
            {
                eventPak = epakDao.GetEPakInformation();
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }

            return Ok(eventPak);
        }

        [Route("getEventPakInfo")]
        [HttpGet]
        public IHttpActionResult GetEventPakInfo(HttpRequestMessage request)
        {
            string name = "GetEventPakInfo"; logger.EntryMessage(className, name);
            KSEPak eventPak = new KSEPak();
            try
            {
                eventPak = epakObjectDao.GetEventPakInfo();
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }

            return Ok(eventPak);
        }

        [Route("saveEventPakInfo")]
        [HttpPost]
        public IHttpActionResult SaveEPakInformation(KSEPak eventPak)
        {
            string name = "SaveEPakInformation"; logger.EntryMessage(className, name);
            int returnValue = -1;
            try
            {
                // VendorType is forced to Built_In before saving, whatever the client sent.
                eventPak.VendorType = VendorTypeEnum.Built_In;
                returnValue = epakObjectDao.SaveEventPakInfo(eventPak);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }

            // Returns the DAO's integer result; the -1 start value is replaced whenever the save
            // call returns.
            return Ok(returnValue);
        }

        [Route("getEPakApplicationList")]
        [HttpGet]
        public IHttpActionResult GetEPakApplicationList(HttpRequestMessage request)
        {
            string name = "GetEPakApplicationList"; logger.EntryMessage(className, name);

            List<KSEventPakApplication> ksEventPakApplicationList = new List<KSEventPakApplication>();
            try
            {
                ksEventPakApplicationList = epakDao.GetEPakApplicationList();
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            return Ok(ksEventPakApplicationList);
        }

        [Route("migrateProcessToKSObject")]
        [HttpPost]
        public IHttpActionResult MigrateProcessToKSObject(List<KSEventPakApplication> eventPakApplications)
        {
            string name = "MigrateProcessToKSObject"; logger.EntryMessage(className, name);
            try
            {
                KSApplicationsDAO ksApplicationsDAO = new KSApplicationsDAO(logger);
                // A null or empty list answers 200 with false without calling the DAO; true is
                // returned only after MigrateEPakDatabase completes without throwing.
                if (eventPakApplications != null && eventPakApplications.Any())
                {
                    ksApplicationsDAO.MigrateEPakDatabase(eventPakApplications);
                }
                else
                {
                    return Ok(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            return Ok(true);
        }

        [Route("getAppsOrFoldersList")]
        [HttpPost]
        public IHttpActionResult GetAppsOrFoldersList(JObject receivedObject)
        {
            string name = "GetAppsOrFoldersList";
            List<KSApplicationBase> appsOrFoldersList = new List<KSApplicationBase>();
            // The body must hold "user" and "isFoldersList"; they are read before the try block,
            // so a missing or malformed value throws without passing through this method's logging
            // catch.
            dynamic receivedData = receivedObject;
            KSUser user = receivedData.user.ToObject<KSUser>();
            bool isFoldersList = receivedData.isFoldersList.ToObject<bool>();

            try
            {
                KSApplicationsDAO ksApplicationsDAO = new KSApplicationsDAO(logger);
                bool loadChildApps = false;
                // The same user object is passed as both the first and third arguments, with child
                // applications not loaded.
                appsOrFoldersList = ksApplicationsDAO.GetAppsOrFolders(user, loadChildApps, user, isFoldersList);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message.ToString())) });
            }
            finally
            {
                // Exit is logged in finally, so it is written both on success and when the 500
                // response is thrown.
                logger.ExitMessage(className, name);
            }
            return Ok(appsOrFoldersList);
        }

        [Route("exportDataToKSEPak")]
        [HttpPost]
        public IHttpActionResult ExportDataToKSEPak(KSEPak ePakInformation)
        {
            string name = "ExportDataToKSEPak"; string returnValue = string.Empty;
            logger.EntryMessage(className, name);
            try
            {
                // The event-pak database is cleaned before the application list is checked, so the
                // cleanup runs even when the request then answers false.
                epakDao.CleanEpakDatabase();
                KSApplicationsDAO ksApplicationsDAO = new KSApplicationsDAO(logger);
                if (ePakInformation.EventPakApplications != null && ePakInformation.EventPakApplications.Any())
                {
                    // Export runs only when EventPakApplications has at least one entry, and the
                    // string MigrateDBObjectDatabase returns is passed back to the client.
                    returnValue = ksApplicationsDAO.MigrateDBObjectDatabase(ePakInformation);
                }
                else
                {
                    return Ok(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            return Ok(returnValue);
        }

        [Route("fileDirectoryExists")]
        [HttpGet]
        public IHttpActionResult fileDirectoryExists([FromUri] string fullFilePath)
        {
            string returnValue = string.Empty;
            try
            {
                // Returns whatever string FileOperations gives for the path; this action writes
                // nothing to the log.
                returnValue = FileOperations.FileDirectoryExists(fullFilePath);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }

            return Ok(returnValue);
        }

        [Route("getEventPakWarnings")]
        [HttpGet]
        public IHttpActionResult GetEventPakWarnings([FromUri] string type)
        {
            string name = "GetEventPakWarnings"; List<string> returnValues = new List<string>();

            try
            {
                returnValues = epakObjectDao.GetEventPakWarnings(type);
                // The DAO's warnings for the given type come first, then the builder's schema
                // warnings are appended to the same list.
                returnValues.AddRange(EventPakBuilder.DbSchemaWarnings);
            }
            catch (Exception ex)
            {
                logger.Error(className, name, ex.ToString());
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(string.Format(ex.Message)) });
            }
            return Ok(returnValues);
        }
    }

}
