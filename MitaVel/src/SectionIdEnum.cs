/*
 * Section ids for the SMS settings, numbered from 1 to 3.
 */
namespace MitaVel
{

    public enum SectionIdEnum
    {
        sms_phone_number = 1,
        smsm_message,
        sms_wait
    }
}
