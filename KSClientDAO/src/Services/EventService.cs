using GarbeTec;
using GarbeTec.Exceptions;
using KSContracts.KSDAO;
using KSEnum;
using MitaVel;

namespace KSClientDAO.Services
{
    /// <summary>
    /// Rules an event definition must meet before it is saved or run: every
    /// {BEGIN*REPEAT} in the e-mail, SMS and webcast messages is closed by an {END*REPEAT} before
    /// the next one opens. A breach throws EventDefinitionException with the code and text of
    /// Constants.EventDefinitionErrors.
    /// </summary>
    public class EventService
    {
        private readonly IKSEventDAO _eventDao;

        /// <summary>The DAO is only needed for saving; the event engine passes null.</summary>
        public EventService(IKSEventDAO eventDao)
        {
            _eventDao = eventDao;
        }

        /// <summary>Checks the definition, then saves it; returns what the DAO returns (the event id).</summary>
        public int SaveEventDefinition(EventDefinition eventDefinition)
        {
            ValidateToExecute(eventDefinition);
            return _eventDao.SaveEventDefinition(eventDefinition);
        }

        /// <summary>
        /// Throws EventDefinitionException when a message has mismatched repeat tags. HTML
        /// messages may carry the editor's comment form (&lt;!--BEGIN*REPEAT--&gt;), which counts
        /// the same as the braces form.
        /// </summary>
        public void ValidateToExecute(EventDefinition eventDefinition)
        {
            if (eventDefinition == null || eventDefinition.Deliverables == null)
            {
                return;
            }

            foreach (IDeliverable deliverable in eventDefinition.Deliverables)
            {
                var email = deliverable as EmailDeliverable;
                if (email != null)
                {
                    Check(email.MessageText, EventErrorCodeEnum.MismatchReEmailTags);
                }
                var sms = deliverable as SMSDeliverable;
                if (sms != null)
                {
                    Check(sms.Message, EventErrorCodeEnum.MismatchReSMSTags);
                }
                var webcast = deliverable as WebcastDeliverable;
                if (webcast != null)
                {
                    Check(webcast.Message, EventErrorCodeEnum.MismatchReWebcastTags);
                }
            }
        }

        private static void Check(string message, EventErrorCodeEnum code)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (!HTMLUtility.IsAValidMessage(HTMLUtility.UpdateMessageToReplaceCustomTags(message)))
            {
                throw new EventDefinitionException(code, Constants.EventDefinitionErrors[code]);
            }
        }
    }
}
