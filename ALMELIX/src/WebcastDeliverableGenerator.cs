using KSDAO;
using MitaVel;
using KSEnum;
using GarbeTec;
using System;
using System.Linq;

namespace ALMELIX
{
    /// <summary>
    /// Class to generate the webcast deliverables based on the webcast configuration.
    /// </summary>
    public class WebcastDeliverableGenerator : DeliverableGeneratorBase
    {
        #region Members
        /// <summary>
        /// Created date
        /// </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Webcast DAO object
        /// </summary>
        private WebcasterDAO _webcastDAO;
        /// <summary>
        /// Class name constant to use in the logger
        /// </summary>
        private string _className;
        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        public WebcastDeliverableGenerator()
        {
            _className = "WebcastDeliverableGenerator";
            _webcastDAO = new WebcasterDAO(logger);
        }

        #region Public Methods

        /// <summary>
        /// Generates a webcast deliverable
        /// </summary>
        /// <param name="subscriber">Subscriber object to create the webcast</param>
        public override void GenerateDeliverable(SubscriberBase subscriber)
        {
            var methodName = "GenerateDeliverable";
            logger.EntryMessage(_className, methodName);

            try
            {
                // Throws for a subscriber that is not a SubscriberUser; the catch below only logs
                // it.
                var subUser = (SubscriberUser)subscriber;
                if (subUser.Webcast)
                {
                    //create the webcast DB object.

                    var webcast = new KSOutWebcast();

                    webcast.IsComplete = false;
                    webcast.Status = (int)DeliverableStatus.NEW;
                    webcast.Section = AppEvent.Section;
                    webcast.Section_Id = AppEvent.SectionID;
                    webcast.Package_Id = ExecutionContext.CurrentPackage.Id;
                    webcast.Description = String.Empty;
                    webcast.Webcast_File = AppEvent.EventDefinition.WebcastDeliverable.WebcastFiles;
                    webcast.Webcast_Reports = AppEvent.EventDefinition.WebcastDeliverable.WebcastReports;
                    webcast.Webcast_Wait = AppEvent.EventDefinition.WebcastDeliverable.WebcastWait;
                    webcast.BackgroundColor = AppEvent.EventDefinition.WebcastDeliverable.BgColorCode;
                    webcast.Target_Section = subUser.TargetSection;
                    webcast.Target_Id = subUser.Id;
                    webcast.CreatedBy = DB_USER;
                    webcast.ModifiedBy = DB_USER;
                    webcast.IsNew = true;
                    webcast.CreateDate = CreatedDate;
                    // The expiry is counted from now, while the creation date comes from the
                    // CreatedDate property.
                    webcast.Expiry_Date = DateTime.Now.AddDays(AppEvent.EventDefinition.WebcastDeliverable.ExpirationDays);

                    var secondaryWebcast = CopyWebcast(webcast);

                    //if we have a primary one.
                    GenerateWebcast(webcast, subUser.Webcast_Name1, subUser.Webcaster_Id1, subUser.PrimaryWebcast);

                    //if we have a secondary one.
                    GenerateWebcast(secondaryWebcast, subUser.Webcast_Name2, subUser.Webcaster_Id2, subUser.SecondaryWebcast);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            logger.ExitMessage(_className, methodName);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Generates the webcast based on the schedule
        /// </summary>
        /// <param name="webcast">KSOutWebcast object</param>
        /// <param name="webcastName">Webcast name</param>
        /// <param name="webcasterId">Webcaster Id</param>
        /// <param name="subscriptionSchedule">SubscriptionSchedule object</param>
        /// <returns>Returns the webcast Id</returns>
        private int GenerateWebcast(KSOutWebcast webcast, string webcastName, int webcasterId, SubscriptionSchedule subscriptionSchedule)
        {
            var webcastId = 0;
            var methodName = "GenerateWebcast";
            logger.EntryMessage(_className, methodName);

            try
            {
                // Skips silently when there is no name or no schedule; only an out-of-schedule
                // webcast logs a warning.
                if (!string.IsNullOrEmpty(webcastName) && subscriptionSchedule != null)
                {
                    // check for valid day of week and time of day
                    if (ScheduleValidation.DayOfWeekIsAllowed(subscriptionSchedule) && ScheduleValidation.TimeOfDayIsAllowed(subscriptionSchedule))
                    {
                        // A zero id means none is configured, so it is resolved from a
                        // "webcaster:room" name, falling back to "DEFAULT".
                        if (webcasterId == 0)
                        {
                            //lets check for webcaster name.
                            string webcasterName = "DEFAULT";
                            if (webcastName.IndexOf(':') != -1)
                            {
                                string[] webcasterRoom = webcastName.Split(':');
                                webcasterName = webcasterRoom[0].Trim();
                                // Only the first two parts of the split are used, so "A:B:C" gives
                                // webcaster "A" and room "B".
                                webcastName = webcasterRoom[1].Trim();
                            }

                            // Still 0 when no webcaster with that name exists, and the webcast is
                            // saved with that id.
                            webcasterId = TryGetWebcasterId(webcasterName);
                        }

                        webcast.WebcastName = webcastName;
                        webcast.Webcast_Id = webcasterId;
                        webcastId = _webcastDAO.SaveUpdateWebcast(webcast);

                        logger.Debug(_className, methodName, $"Webcast with ID: {webcastId} was generated.");
                        // Only a positive id from the save marks the webcast as created and adds
                        // it to the context.
                        if (webcastId > 0)
                        {
                            ExecutionContext.WebcastDeliverableCreated = true;
                            ExecutionContext.Webcasts.Add(webcast);
                        }
                    }
                    else
                    {
                        logger.Warning(_className, methodName, StringUtility.GetDeliverableMessageLog("Webcast", ExecutionContext.Event.EventDefinition.Text, webcastName));
                    }
                }

                logger.ExitMessage(_className, methodName);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }

            logger.ExitMessage(_className, methodName);
            return webcastId;
        }

        /// <summary>
        /// Retrieves the webcaster id from the passed in webcaster name
        /// </summary>
        /// <param name="webcasterName">String with the webcaster name</param>
        /// <returns>It returns the webcaster Id from the passed name</returns>
        private int TryGetWebcasterId(string webcasterName)
        {
            // A null or empty name returns 0 without a lookup.
            if (string.IsNullOrEmpty(webcasterName))
            {
                return 0;
            }

            KSWebcastDetails webcaster = _webcastDAO.GetWebcasterByName(webcasterName.Trim()).FirstOrDefault();
            if (webcaster != null)
            {
                return webcaster.Id;
            }

            return 0;
        }

        /// <summary>
        /// Creates a separate webcast object with the same base values
        /// </summary>
        /// <param name="source">KSOutWebcast object to copy</param>
        /// <returns>A new KSOutWebcast object</returns>
        private static KSOutWebcast CopyWebcast(KSOutWebcast source)
        {
            return new KSOutWebcast
            {
                IsComplete = source.IsComplete,
                Status = source.Status,
                Section = source.Section,
                Section_Id = source.Section_Id,
                Package_Id = source.Package_Id,
                Description = source.Description,
                Webcast_File = source.Webcast_File,
                Webcast_Reports = source.Webcast_Reports,
                Webcast_Wait = source.Webcast_Wait,
                BackgroundColor = source.BackgroundColor,
                Target_Section = source.Target_Section,
                Target_Id = source.Target_Id,
                CreatedBy = source.CreatedBy,
                ModifiedBy = source.ModifiedBy,
                IsNew = source.IsNew,
                CreateDate = source.CreateDate,
                Expiry_Date = source.Expiry_Date
            };
        }
        #endregion
    }
}
