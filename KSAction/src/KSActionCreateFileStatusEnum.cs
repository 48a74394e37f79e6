/*
 * Result codes for creating a file: zero succeeds, negatives mark failures.
 */
namespace KSAction {
    public enum KSActionCreateFileStatusEnum {
        Success = 0,
        CreateFileBlank = -1,
        CreateFileExtension = -2,
        UnableToCreateFile = -3,
        OutputFileSpec = -100,
    }
}
