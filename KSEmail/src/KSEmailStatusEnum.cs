/*
 * Result codes for email handling: zero is success, negatives mean retry or bad address.
 */
namespace KSEmail
{
    public enum KSEmailStatusEnum
    {
        Success = 0,
        Retry = -10,
        ExistingFileNotFound = 20935,
        AttachedReportNotFound = 20390,
        IncorrectEmailAddress = -1
    }
}
