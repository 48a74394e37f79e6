/*
 * Holds fixed messages and numeric settings for the action executors; SUCCESS is stored as the
 * ErrorMessage of a completed Basic Script task.
 */
namespace KSAction
{
  public class KSActionConstants
  {
    public const string SUCCESS = "Success";
    public const string TASKSTILLRUNNING = "Waiting, previous task is still running";
    public const string BLANKFILESPECIFICATION = "Run Program file specification is blank";
    public const int NUMBEROFATTEMPTS = 3;
    public const int QUERYTIMEOUT = 32767;
    public const string RETRY_EXECUTE_ACTION = "Retrying execute action";
    public const string CREATEFILEBLANK = "Create file specification is blank.";
    public const string CREATEFILEEXTENSION = "Create file must have type (extension) specified.";
    public const string CREATEFILEOUTPUT = "Unable to create output file of type *";
    public const string RUNPROGRAMBLANK = "Run Program file specification is blank";
    /// <summary>
    /// {0} is a composite-format placeholder, to be filled with the output file specification
    /// through string.Format.
    /// </summary>
    public const string FILE_ALREADY_EXISTS = "Output file specification: {0} already exists and 'Overwrite' is set to no(false).";
  }
}
