/*
 * Provider enums numbered from 1. SMSProviderType has the single member TWILIO.
 */
namespace MitaVel
{
    public enum EmailServerType
    {
        GMAIL = 1,
        OUTLOOK,
        OFFICE365,
        GoDaddy
    }
    public enum SMSProviderType
    {
        TWILIO = 1,
    }
}
