/*
 * Sends SMS messages through Twilio and records each outcome in the database. The module calls
 * VerifySmsForSending to flag messages that may go out, then a background task calls
 * SendApplicationSMSs, which passes each message to BuildSMS. BuildSMS counts the attempt, calls
 * SendSMS, and stores either success with Status 0 or the exception's HResult and message. Bodies
 * longer than 1600 characters go out as several 1500-character parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Twilio;
using Twilio.Clients;
using Twilio.Http;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using Twilio.Rest.Api.V2010;
using MitaVel;
using KSLogger;
using KSDAO;
using KSEnum;


namespace BRINENIX
{
    public class SMSSender
    {


        /// <summary>
        /// This class is intended to 
        /// send smss with extecnal provider.
        /// this class send sms with un client account.
        /// So is necessary that the user configure a provider 
        /// account to send the sms.
        /// </summary>
        readonly String _className;
        SMSDAO _smsDAO;
        EmailDAO _emailDAO;
        /// <summary>
        /// Logger named SMS, the same name the module passes to its base class.
        /// </summary>
        private KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("SMS");

        internal SMSSender()
        {
            _className = "SMSSender";
            _smsDAO = new SMSDAO(logger);
            _emailDAO = new EmailDAO(logger);
        }
        
        /// <summary>
        /// Send Application sms
        /// </summary>
        internal void SendApplicationSMSs(int appId, List<SMS> smsList, CancellationToken token)
        {
            String method = "sendApplicationSMSs";
            logger.EntryMessage(_className, method);
            logger.Info(_className, method, "Sending sms for applicationId: " + appId);
            try
            {
                foreach (SMS sms in smsList)
                {
                    if (token.IsCancellationRequested)
                    {
                        logger.Info(_className, method, "cancellation of task has been requested");
                        break;
                    }

                    BuildSMS(sms, token);
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, method, ex);
            }
            finally
            {
                logger.ExitMessage(_className, method);
            }
        }

        /// <summary>
        /// Sends the sms with Twilio and updates its status
        /// </summary>
        /// <param name="sms"></param>
        /// <param name="token"></param>
        public void BuildSMS(SMS sms, CancellationToken token)
        {
            String method = "BuildSMS";
            logger.EntryMessage(_className, method);
            try
            {
                if (!token.IsCancellationRequested)
                {
                    // Incremented before the send, so the count includes this attempt whether it
                    // succeeds or fails; both paths pass the updated object to UpdateSMSStatus.
                    sms.SendAttempts++;

                    SMSProvider setting = sms.Definition;
                    Package pkg = sms.SMSPackage;

                    logger.Info(_className, method, string.Format("SMS Id: {0} | Attempts: {1}", sms.Id, sms.SendAttempts));
                    // Send sms
                    SendSMS(sms.SenderNumber, sms.Number, pkg.SMS_Message, sms.SendAttempts, setting);

                    // Status 0 marks success; the module uses it to keep the message from being
                    // dispatched again.
                    sms.Status = 0;
                    _smsDAO.UpdateSMSStatus(sms, "Success");

                    // Set after the database update, so an exception from UpdateSMSStatus goes to
                    // the failure path with Sent left unchanged.
                    sms.Sent = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(_className, method, ex);
                FinishFailSMS(sms, ex);
            }
            logger.ExitMessage(_className, method);
        }

        public void SendSMS(string senderNumber, string number, string message, int attempts, SMSProvider smsProvider)
        {
            String method = "SendSMS";
            logger.EntryMessage(_className, method);

            string msg = string.Format("Sent From: {0}  To: {1} Attempts: {2} \n Message: {3}", senderNumber, number, attempts, message);

            logger.Debug(_className, method, msg);
            // Forces TLS 1.2 for the whole process before the Twilio calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // TwilioClient.Init sets the shared default client, so each call re-initialises it
            // with this message's provider credentials.
            TwilioClient.Init(smsProvider.AccountSID, smsProvider.AuthToken);

            // Bodies up to 1600 characters go as one message; longer ones are cut into
            // 1500-character parts, e.g. 3200 characters become 1500, 1500 and 200, each sent
            // separately.
            if (message.Length > 1600)
            {
                var sms = Split(message, 1500).ToList<string>();
                foreach (var sm in sms)
                {
                    var m = sm;
                    var msgSender = new PhoneNumber(senderNumber);

                    // Recipient, sender and body are passed positionally, with every other
                    // optional argument null.
                    MessageResource.Create(new PhoneNumber(number), null, msgSender, null, m, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                }

            }
            else
            {

                var m = message;
                var msgSender = new PhoneNumber(senderNumber);
                MessageResource.Create(new PhoneNumber(number), null, msgSender, null, m, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            }
        }

        public IEnumerable<string> Split(string input, int chunkSize)
        {
            // Note: this is an iterator block, so the code will not actually 
            // run until you foreach over the results.
            int index = 0;
            while (index < input.Length)
            {
                // Math.Min shortens the last chunk to what remains instead of reading past the
                // end.
                yield return input.Substring(index,
                               Math.Min(chunkSize, input.Length - index));
                index += chunkSize;
            }
        }
        private void FinishFailSMS(SMS sms, Exception ex)
        {
            logger.Debug(_className, "FinishFailSMS", string.Format("sms Id: {0} Send Attempts: {1} ", sms.Id.ToString(), sms.SendAttempts));
            // Stores the exception's HResult as Status, so the module treats the message as failed
            // and stops tracking it whenever that value is non-zero.
            sms.Status = ex.HResult;
            _smsDAO.UpdateSMSStatus(sms, ex.Message);
        }      

        public void VerifySmsForSending(SMS sms)
        {
            String method = "VerifySmsForSending";
            logger.EntryMessage(_className, method);
            // With SmsWait set, the message is ready only when GetReportsCount returns 0 for its
            // package; ReadyToSend is only set here, never cleared, so otherwise it keeps its
            // previous value.
            if (sms.SmsWait == true)
            {
                if (_emailDAO.GetReportsCount(sms.SMSPackage) == 0)
                {
                    sms.ReadyToSend = true;
                }
            }
            else
            {
                sms.ReadyToSend = true;
            }
            logger.ExitMessage(_className, method);
        }
    }
}
