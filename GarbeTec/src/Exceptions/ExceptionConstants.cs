/*
 * Holds the message fragments and fixed texts used when raising exceptions: object types, reasons
 * and operations are combined by CancelledOperation, while the remaining constants are complete
 * messages on their own.
 */
namespace GarbeTec.Exceptions
{
    public class ExceptionConstants
    {
        #region Type of Objects
        public const string ROLE = "role";

        public const string ROLE_NOT_FOUND = "a nonexistent role";

        public const string ROLE_INVALID = "an invalid role";

        public const string ROLE_SYSTEM = "a system role";

        public const string ROLE_WITH_USERS = "assigned to some existing users";

        public const string USER = "user";

        public const string USER_NOT_FOUND = "a nonexistent user";

        public const string USER_INVALID = "an invalid user";

        public const string USER_SYSTEM = "a system user";
        #endregion

        #region Operation
        public const string DELETE = "delete";

        public const string UPDATE = "update";
        #endregion

        #region Message
        /// <summary>
        /// Builds a sentence from a type, an operation and a reason; for example ROLE, DELETE and
        /// ROLE_SYSTEM give "The role you are trying to delete is a system role. The delete role is
        /// aborted." The error fragment follows "is", so reasons are written as predicates such as
        /// "assigned to some existing users".
        /// </summary>
        public static string CancelledOperation(string type, string operation, string error)
        {
            return $"The {type} you are trying to {operation} is {error}. The {operation} {type} is aborted.";
        }

        public const string EMPTY_OR_NULL = "The value should not be null or empty.";

        public const string GREATER_THAN_ONE = "The value should be greater or equal than 1.";

        public const string GREATER_THAN_FIVE = "The value should be greater or equal than 5.";

        public const string QUERY_DEFINITION_IS_NULL = "Query is null in ValidationPreviousSaveQuery";

        public const string EPAK_PATH_EMPTY = "The database path is null in RestoreEventPakNewDatabase";

        public const string EPAK_CONTENT_EMPTY = "The content of the file is empty.";
        #endregion
    }
}
