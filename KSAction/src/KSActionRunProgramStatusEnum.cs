/*
 * Result codes for running a program: zero succeeds, negatives mark failures.
 */
namespace KSAction {
    public enum KSActionRunProgramStatusEnum {
        Success = 0,
        PreviousTaskPending = -2,
        BlankFileSpecification = -1,
    }
}
