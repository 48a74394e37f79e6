/*
 * Turns a user subscriber's email settings into up to two Email records, one per address, each
 * saved through EmailDAO and recorded in the shared ExecutionContext. GenerateDeliverable builds
 * one template Email from the event definition and the current package. It fills CC and BCC from
 * the event's dynamic addresses after token translation and blank removal, clones the template,
 * then calls GenerateEmail once for each address with that address's own schedule. The CC, BCC and
 * from-subscriber flags chosen at construction are passed unchanged to every save. CreatedDate is
 * read when records are built; if it was never set, it stays at DateTime's default.
 */
using KSDAO;
using MitaVel;
using KSModule;
using GarbeTec;
using System;
using System.Linq;

namespace ALMELIX
{
    public class EmailDeliverableGenerator : DeliverableGeneratorBase
    {
		public DateTime CreatedDate { get; set; }
        private EmailDAO _emailDAO;
        private string _className;
        /// <summary>
        /// These three flags stay 0 under the parameterless constructor, which matches the defaults
        /// of GenerateEmail's optional parameters.
        /// </summary>
        private int _includeCC;
        private int _includeBCC;
        private int _isFromSubscriber;

        public EmailDeliverableGenerator()
            : base()
        {
            _className = "EmailDeliverableGenerator";
            _emailDAO = new EmailDAO(this.logger);
        }

        /// <summary>
        /// Flags are stored as 0 or 1 and passed through to EmailDAO.SaveUpdateEmail.
        /// </summary>
        public EmailDeliverableGenerator(bool includeCC, bool includeBCC, int isFromSubscriber)
            : base()
        {
            _className = "EmailDeliverableGenerator";
            _emailDAO = new EmailDAO(this.logger);
            _includeCC = Convert.ToInt32(includeCC);
            _includeBCC = Convert.ToInt32(includeBCC);
            _isFromSubscriber = isFromSubscriber;
        }

        /// <summary>
        /// Generate email deliverable
        /// </summary>
        /// <param name="subscriber">Persistence object</param>
        public override void GenerateDeliverable(SubscriberBase subscriber)
        {
            var methodName = "GenerateDeliverable";
            logger.EntryMessage(_className, methodName);

            try
            {
                // A direct cast: a computer subscriber throws an InvalidCastException, which is
                // logged, and no email is created.
                var su = (SubscriberUser)subscriber;
                // When Email is false, no record is built and the subscriber's addresses and
                // schedules are never read.
                if (su.Email)
                {
                    var email = new Email();
                    email.Complete = false;
                    email.Status = 0;
                    email.Section = AppEvent.Section;
                    email.Section_Id = AppEvent.EventDefinition.Id;
                    email.Package_Id = ExecutionContext.CurrentPackage.Id;
                    email.SendAttempts = 0;
                    email.Description = string.Empty;
                    email.Email_File = AppEvent.EventDefinition.EmailDeliverable.EmailFiles;
                    email.Email_Reports = AppEvent.EventDefinition.EmailDeliverable.EmailReports;
                    email.Email_Wait = AppEvent.EventDefinition.EmailDeliverable.EmailWait;
                    email.Email_Id = AppEvent.EventDefinition.EmailDeliverable.EmailAccount.Id;
                    email.Target_Section = su.TargetSection;
                    // A TargetId of zero or less falls back to the subscriber's own Id.
                    email.Target_Id = su.TargetId > 0 ? su.TargetId : su.Id;
                    email.SMTPFromName = ExecutionContext.SubstituteValuesFromResponse(AppEvent.EventDefinition.EmailDeliverable.EmailReplyAddress, ExecutionContext.ResultDataSetIndex, false, false); // Replying from Address
                    email.CreatedBy = DB_USER;
                    email.ModifiedBy = DB_USER;
                    email.IsNew = true;
					// Every record from one run shares this CreateDate, so the primary and
					// secondary emails carry the same timestamp.
					email.CreateDate = CreatedDate;

					// CC and BCC are assigned only when the event defines a dynamic address;
					// otherwise this method leaves them unassigned.
					var ccEmail = AppEvent.EventDefinition.DynamicEmailCCAddress;
                    if (!string.IsNullOrEmpty(ccEmail))
                        email.Address_CC = RemoveBlanks(ExecutionContext.TranslateColumnToken(ccEmail, ExecutionContext.ResultDataSetIndex, false));
                    var bccEmail = AppEvent.EventDefinition.DynamicEmailBCCAddress;
                    if (!string.IsNullOrEmpty(bccEmail))
                        email.Address_BCC = RemoveBlanks(ExecutionContext.TranslateColumnToken(bccEmail, ExecutionContext.ResultDataSetIndex, false));

                    // Each address gets its own Email object built from the same values.
                    var secondEmail = CopyEmail(email);
                    // The two calls are independent: GenerateEmail catches its own errors and
                    // returns 0. A skipped schedule, blank address or failed save on the first
                    // address therefore does not stop the second.
                    GenerateEmail(email, su.Email_Address1, su.PrimaryEmail, _includeCC, _includeBCC, _isFromSubscriber);
                    GenerateEmail(secondEmail, su.Email_Address2, su.SecondaryEmail, _includeCC, _includeBCC, _isFromSubscriber);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
        }

        /// <summary>
        /// Generate email
        /// </summary>
        /// <param name="email">email</param>
        /// <param name="address">destination</param>
        /// <param name="subscriptionSchedule">schedule of the destination</param>
        /// <returns>email id</returns>
        public int GenerateEmail(Email email, string address, SubscriptionSchedule subscriptionSchedule, int includeCC = 0, int includeBCC = 0, int isFromSubscriber = 0)
        {
            int result = 0;
            var methodName = "GenerateEmail";
            logger.EntryMessage(_className, methodName);

            try
            {
                // Returns 0 without saving when the address is empty, the schedule is missing, or
                // the current day or time is not allowed.
                if (subscriptionSchedule != null && !string.IsNullOrEmpty(address))
                {
					if (ScheduleValidation.DayOfWeekIsAllowed(subscriptionSchedule) && ScheduleValidation.TimeOfDayIsAllowed(subscriptionSchedule))
					{
						// Address is assigned only on the path that saves, so a skipped email is
						// never given one.
						email.Address = address;
						result = _emailDAO.SaveUpdateEmail(email, includeCC, includeBCC, isFromSubscriber);
						// Only a positive id from the save marks the context as having an email
						// deliverable and adds the record to ExecutionContext.Emails.
						if (result > 0)
						{
							logger.Debug(_className, methodName, string.Format("Email with ID: {0} was generated.", result));
							ExecutionContext.EmailDeliverableCreated = true;
							ExecutionContext.Emails.Add(email);
						}
					}
					else
					{
						logger.Warning(_className, methodName, StringUtility.GetDeliverableMessageLog("Email",
							ExecutionContext.Event.EventDefinition.Text, address));
					}
				}
                logger.ExitMessage(_className, methodName);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, ex);
            }
            logger.ExitMessage(_className, methodName);
            return result;
        }

        /// <summary>
        /// Copies every property GenerateDeliverable sets on the template. Address is left out
        /// because GenerateEmail assigns it separately for each copy.
        /// </summary>
        private static Email CopyEmail(Email source)
        {
            return new Email
            {
                Complete = source.Complete,
                Status = source.Status,
                Section = source.Section,
                Section_Id = source.Section_Id,
                Package_Id = source.Package_Id,
                SendAttempts = source.SendAttempts,
                Description = source.Description,
                Email_File = source.Email_File,
                Email_Reports = source.Email_Reports,
                Email_Wait = source.Email_Wait,
                Email_Id = source.Email_Id,
                Target_Section = source.Target_Section,
                Target_Id = source.Target_Id,
                SMTPFromName = source.SMTPFromName,
                CreatedBy = source.CreatedBy,
                ModifiedBy = source.ModifiedBy,
                IsNew = source.IsNew,
                CreateDate = source.CreateDate,
                Address_CC = source.Address_CC,
                Address_BCC = source.Address_BCC
            };
        }

        /// <summary>
        /// Remove blanks from the email address if need it
        /// </summary>
        /// <param name="emailAddress">Email Address</param>
        /// <returns>Email Address without spaces between email addresses</returns>
        public string RemoveBlanks(string emailAddress)
        {
            // A null argument throws on Contains. When called from GenerateDeliverable, that
            // exception ends up in GenerateDeliverable's catch.
            bool comma = emailAddress.Contains(",");
            bool semicolon = emailAddress.Contains(";");

            // A single address with no delimiter is returned as is, including any surrounding
            // spaces.
            if (!comma && !semicolon)
                return emailAddress;

            char delimiter;

            if (semicolon)
                delimiter = ';';
            else
                delimiter = ',';

            string[] emails = emailAddress.Split(delimiter);
            string emailFormated = string.Empty;
            int count = emails.Count();
            // Split always returns at least one element, so the else branch never runs.
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    emailFormated = string.Format("{0}{1}{2}", emailFormated, emails[i].Trim(), delimiter);
                }
                emailFormated = emailFormated.Remove(emailFormated.Length - 1);
            }
            else
            {
                emailFormated = emailAddress;
            }

            return emailFormated;
        }
    }
}
