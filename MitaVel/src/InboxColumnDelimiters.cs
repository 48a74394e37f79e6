/*
 * Delimiter choices numbered from 0, so the default value is CARRIAGE_RETURN.
 */
namespace MitaVel
{
    public enum InboxColumnDelimiters
    {
        CARRIAGE_RETURN = 0,
        LINE_FEED,
        SPACE,
        END_SUBJECT_MESSAGE,
        END_SUBJECT,
        END_MESSAGE,
        USER_DEFINED
    }
}
