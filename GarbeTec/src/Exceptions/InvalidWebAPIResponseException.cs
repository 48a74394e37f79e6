/*
 * Exception for an unusable web API reply; the two constructors with arguments put the URL into
 * both the message and URI, while the parameterless one leaves URI null.
 */
using System;

namespace GarbeTec.Exceptions
{
    public class InvalidWebAPIResponseException : Exception
    {
        public string URI { get; set; }

        public InvalidWebAPIResponseException()
        {

        }

        public InvalidWebAPIResponseException(string url, string message) : base($"Invalid Response for: {url} message: {message}")
        {
            URI = url;
        }

        public InvalidWebAPIResponseException(string url, string message, Exception innerException) : base($"Invalid response for: {url} message: {message}", innerException)

        {
            URI = url;
        }
    }
}
