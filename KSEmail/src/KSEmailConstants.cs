/*
 * Shared message texts, a retry count and the Microsoft Graph file-attachment type name, kept as
 * constants for the email module.
 */
namespace KSEmail
{
    public class KSEmailConstants
    {
        public const string SUCCESS = "Success";
        public const string EXISTINGFILENOTFOUND = "Unable to locate existing file";
        public const string ATTACHEDREPORTNOTFOUND = "Unable to locate attached report";
        public const string RETRYSENDEMAIL = "Retrying send the email";
        public const string RETRY_BUILD_REPORT = "Retrying build report";
        public const int NUMBEROFATTEMPTS = 3;
        public const string INCORRECT_EMAIL_ADDRESS = "Invalid Email Address";
        public const string ODATA_TYPE = "#microsoft.graph.fileAttachment";

    }
}
