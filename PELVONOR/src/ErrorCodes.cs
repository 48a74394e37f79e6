/*
 * Defines numeric error codes: FailedToSave is 1000 and each later member counts up by one.
 */
namespace PELVONOR
{
    public enum ErrorCodes
    {
        FailedToSave = 1000,
        CancellationTokenFired,
        ERSPopPostFailed,
        ERSInboxSaveFailed,
        ERSPostTableMissing
    }

}
