/*
 * Builds SMS deliverables for a subscriber user of the current event. When the user has SMS
 * enabled, one record is filled from the event definition, package and user, then copied, and each
 * copy is saved through SMSDAO for the primary or the secondary number. A copy is saved only when
 * its number has a number format and its schedule is set and allows the current day and time. Each
 * saved record is flagged and added to the ExecutionContext inherited from the base generator.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;
using System;

namespace ALMELIX
{
    public class SMSDeliverableGenerator : DeliverableGeneratorBase
    {
        private SMSDAO _smsDAO;
        private string _className;

        #region Constructors
        public SMSDeliverableGenerator()
        {
            _className = "SMSDeliverableGenerator";
            _smsDAO = new SMSDAO(logger);
        }
        #endregion
        #region Public Methods
        public override void GenerateDeliverable(SubscriberBase subscriber)
        {
            string proc = "GenerateDeliverable";
            logger.EntryMessage(this._className, proc);
            try
            {
                // A subscriber of another type fails this cast; the catch below logs it and no SMS
                // is made.
                SubscriberUser user = (SubscriberUser)subscriber;
                if (user.SMS)
                {
                    SMS sms = new SMS();
                    sms.Complete = false;
                    sms.Status = 0;
                    sms.Section = AppEvent.Section;
                    sms.SectionId = AppEvent.EventDefinition.Id;
                    sms.PackageId = ExecutionContext.CurrentPackage.Id;
                    sms.Description = string.Empty;
                    sms.SMSId = AppEvent.EventDefinition.SMSDeliverable.ProviderId;
                    sms.TargetSection = user.TargetSection;
                    // Falls back to the user's own Id when TargetId is not positive; for example
                    // TargetId 0 with Id 42 stores 42.
                    sms.TargetId = user.TargetId > 0 ? user.TargetId : user.Id;
                    sms.CreatedBy = DB_USER;
                    sms.ModifiedBy = DB_USER;
                    sms.SendAttempts = 0;
                    sms.IsNew = true;
                    sms.SmsWait = AppEvent.EventDefinition.SMSDeliverable.SmsWait;
                    // Each number gets its own SMS object, copied before the first save so both
                    // start from the same unsaved values.
                    SMS secondarySms = CopySMS(sms);
                    // Both numbers go through the same checks, so a user can end up with zero, one
                    // or two records.
                    GenerateSMS(sms, user.SMSPrimaryPhoneNumber, user.PrimarySMS);
                    GenerateSMS(secondarySms, user.SMSSecondaryPhoneNumber, user.SecondarySMS);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
            }
            logger.ExitMessage(_className, proc);
        }

        /// <summary>
        /// Returns the saved id, or 0 when the number or schedule rules reject it, the save gives
        /// no positive id, or an exception is logged.
        /// </summary>
        public int GenerateSMS(SMS sms, string number, SubscriptionSchedule subscriptionSchedule)
        {
            int smsID = 0;
            string proc = "GenerateSMS";
            logger.EntryMessage(this._className, proc);
            try
            {                
                if (StringUtility.HasNumberFormat(number) && subscriptionSchedule != null)
                {
                    if (ScheduleValidation.DayOfWeekIsAllowed(subscriptionSchedule) && ScheduleValidation.TimeOfDayIsAllowed(subscriptionSchedule))
                    {
                        sms.Number = number;
                        // The sender number is the first detail value of the SMS deliverable, or
                        // empty when the definition, deliverable or details are null or the
                        // details list is empty.
                        sms.SenderNumber = (AppEvent.EventDefinition != null && AppEvent.EventDefinition.SMSDeliverable != null && AppEvent.EventDefinition.SMSDeliverable.Details != null && AppEvent.EventDefinition.SMSDeliverable.Details.Count > 0) 
                            ? AppEvent.EventDefinition.SMSDeliverable.Details[0].Value : string.Empty;
                        smsID = _smsDAO.SaveUpdateSMS(sms);
                        // Only a positive id counts as created; it sets SMSDeliverableCreated and
                        // adds the record to the context's SMS list.
                        if (smsID > 0)
                        {
                            logger.Debug(_className, proc, string.Format("SMS with ID: {0} was generated.", smsID));
                            ExecutionContext.SMSDeliverableCreated = true;
                            ExecutionContext.SMSs.Add(sms);
                        }
                    }
                    else
                    {
                        logger.Warning(_className, proc, StringUtility.GetDeliverableMessageLog("SMS", ExecutionContext.Event.EventDefinition.Text, number));
                    }
                }
                logger.ExitMessage(_className, proc);
            }
            catch (Exception ex)
            {
                logger.Error(_className, proc, ex);
            }
            logger.ExitMessage(_className, proc);
            return smsID;
        }
        #endregion

        /// <summary>
        /// Copies the fields set in GenerateDeliverable; Number and SenderNumber are left for
        /// GenerateSMS to set for each number.
        /// </summary>
        private SMS CopySMS(SMS source)
        {
            SMS copy = new SMS();
            copy.Complete = source.Complete;
            copy.Status = source.Status;
            copy.Section = source.Section;
            copy.SectionId = source.SectionId;
            copy.PackageId = source.PackageId;
            copy.Description = source.Description;
            copy.SMSId = source.SMSId;
            copy.TargetSection = source.TargetSection;
            copy.TargetId = source.TargetId;
            copy.CreatedBy = source.CreatedBy;
            copy.ModifiedBy = source.ModifiedBy;
            copy.SendAttempts = source.SendAttempts;
            copy.IsNew = source.IsNew;
            copy.SmsWait = source.SmsWait;
            return copy;
        }
    }
}
