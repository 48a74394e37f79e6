/*
 * Exception holding a numeric status code and its text; the text is kept only in StatusMessage,
 * not passed to the base constructor.
 */
using System;

namespace GarbeTec.Exceptions
{
    public class StatusCodeException : Exception
    {
        public long StatusCode { get; set; }

        public string StatusMessage { get; set; }

        public StatusCodeException(string message, long statusCode)
        {
            StatusCode = statusCode;
            StatusMessage = message;
        }        
    }
}
