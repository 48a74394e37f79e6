/*
 * Sets subscriber delivery settings and pushes subscriber mappings to a sync object, through two
 * static helpers that share one logger. BuildSubscribers copies the channel flags from the event
 * definition's lookup of the matching subscriber type onto each given user. UpdateSubcriberLinking
 * walks the mappings and passes each one unchanged for at least 30 minutes to SubscriberMapSync,
 * paired with a KS_User subscriber built from it.
 */
using KSContracts;
using MitaVel;
using KSEnum;
using KSLogger;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALMELIX
{
    /// <summary>
    /// Helper class to handle resolving subscribers during execution.
    /// </summary>
    public class SubscriberHelper
    {
        #region Members
        /// <summary>
        /// Logger object
        /// </summary>
        private static IKSLogger _logger = KSLoggerFactory.getInstance().getKSLogger("DB");
        /// <summary>
        /// Class name constant to use in the logger
        /// </summary>
        private static string _className = "SubscriberHelper";
        #endregion

        #region Public Methods

        /// <summary>
        /// Build Subscribers and map them to event's <see cref="SubscriberBase"/> list
        /// </summary>
        /// <param name="appEvent"><see cref="Event"/>application event</param>
        /// <param name="subscribersUser"><see cref="List{SubscriberUser}"/>users to use</param>
        /// <param name="subscriberType">SubscriberType</param>

        public static void BuildSubscribers(Event appEvent, List<SubscriberUser> subscribersUser, SubscriberTypes subscriberType)
        {
            var methodName = "BuildSubscribers";
            _logger.EntryMessage(_className, methodName);

            // Only the first lookup whose SubscriberType matches is used, and its six flags
            // overwrite the flags already on every user in the list.
            var subscriber = appEvent.EventDefinition.AdvancedSubsDbLookups.Where(target => target.SubscriberType == subscriberType).FirstOrDefault();
            foreach (var sb in subscribersUser)
            {
                sb.Email = subscriber.Email;
                sb.Copy = subscriber.Copy;
                sb.Webcast = subscriber.Webcast;
                sb.Fax = subscriber.Fax;
                sb.IM = subscriber.IM;
                sb.SMS = subscriber.SMS;
            }

            _logger.ExitMessage(_className, methodName);
        }
        #endregion

        #region Subscriber Functions

        /// <summary>
        /// Updates the subscriber map.
        /// </summary>
        /// <param name="subscriberMapping">List of subscriber mappings</param>
        public static void UpdateSubcriberLinking(List<SubscriberMapping> subscriberMapping)
        {
            var methodName = "UpdateSubcriberLinking";
            _logger.EntryMessage(_className, methodName);

            // The try wraps the whole loop, so an exception on one mapping is logged and the
            // mappings after it are not processed.
            try
            {
                var subscriberMap = new KSClientDAO.SubscriberMapSync(_logger);

                // Taken once, so every mapping is measured against the same instant.
                var now = DateTime.Now;
                foreach (var sub in subscriberMapping)
                {
                    // A missing ModifiedDate defaults to exactly 30 minutes ago, which passes the
                    // 30-minute test. A mapping modified at 10:00 is skipped at 10:20 (20 minutes)
                    // and synced at 10:45 (45 minutes).
                    var modifiedDate = sub.ModifiedDate ?? now.AddMinutes(-30);
                    var timeDiff = now.Subtract(modifiedDate);
                    if (timeDiff.TotalMinutes >= 30)
                    {
                        var subscriberUser = new SubscriberUser();
                        subscriberUser.SubscriberType = SubscriberTypes.KS_User;
                        subscriberUser.Text = sub.UserGroupName;
                        subscriberUser.Id = sub.OutlineId;

                        // The mapping is marked as existing and stamped with "DB" as creator and
                        // modifier before it is handed to the sync with its user.
                        sub.IsNew = false;
                        sub.CreatedBy = "DB";
                        sub.ModifiedBy = "DB";
                        subscriberMap.SubscriberMappingSync(sub, subscriberUser);

                        _logger.Info(_className, methodName, $"Subscriber Linking for User Group: {sub.UserGroupName} was updated.");
                    }

                    _logger.ExitMessage(_className, methodName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
        }

        #endregion
    }
}
