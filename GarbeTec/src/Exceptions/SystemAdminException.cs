/*
 * Serializable exception for system administration errors with the standard constructor set; the
 * protected constructor lets the runtime rebuild the exception when it is deserialized.
 */
namespace GarbeTec.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class SystemAdminException : Exception
    {
        public SystemAdminException()
        {
        }

        public SystemAdminException(string message) : base(message)
        {
        }

        public SystemAdminException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SystemAdminException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
