/*
 * Exception that carries an EventErrorCodeEnum in Code beside its message, so handlers can branch
 * on the code.
 */
using KSEnum;
using System;

namespace GarbeTec.Exceptions
{
    public class EventDefinitionException : Exception
    {
        public EventErrorCodeEnum Code { get; }

        public EventDefinitionException(EventErrorCodeEnum code, string message) : base(message)
        {
            Code = code;
        }
    }
}
