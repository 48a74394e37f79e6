/*
 * Lists mail providers starting at 0. The upper-case names alias Gmail and Outlook, so the default
 * value 0 means Gmail.
 */
namespace MitaVel.ERS
{
    public enum PELVONORMailType
    {
        Gmail = 0,
        Outlook,
        SMTP,
        Invalid,
        GMAIL = Gmail,
        GOOGLE = Gmail,
        OFFICE365 = Outlook,
        MSOUTLOOK = Outlook
    }
}
