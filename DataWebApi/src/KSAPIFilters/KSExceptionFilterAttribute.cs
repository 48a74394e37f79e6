/*
 * Maps exceptions thrown by controller actions to HTTP responses. An HttpResponseException keeps
 * its own response, but its body is replaced with the exception text. Exception types in the map
 * get their mapped status in an error response built from the exception, and any other type
 * becomes a 500.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace DataWebApi.KSAPIFilters
{
    public class KSExceptionFilterAttribute : ExceptionFilterAttribute
    {
        /// <summary>
        /// Lookup is by exact runtime type, so a subclass such as ArgumentNullException does not
        /// match the ArgumentException entry and falls through to 500.
        /// </summary>
        private readonly IDictionary<Type, HttpStatusCode> exceptionMap;

        public KSExceptionFilterAttribute()
        {
            exceptionMap = new Dictionary<Type, HttpStatusCode>();

            exceptionMap.Add(typeof(ArgumentException), HttpStatusCode.BadRequest);
            exceptionMap.Add(typeof(UnauthorizedAccessException), HttpStatusCode.Unauthorized);
            exceptionMap.Add(typeof(System.Security.SecurityException), HttpStatusCode.Unauthorized);
            exceptionMap.Add(typeof(NotImplementedException), HttpStatusCode.NotImplemented);
        }

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            var exception = actionExecutedContext.Exception;
            var exceptionType = actionExecutedContext.Exception.GetType();

            // This check comes first, so a thrown response's status takes priority over the map.
            if (exception is HttpResponseException)
            {
                actionExecutedContext.Response = ((HttpResponseException)exception).Response;
                actionExecutedContext.Response.Content = new StringContent(
                    exception.ToString());
            }
            else if (exceptionMap.ContainsKey(exceptionType))
            {
                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(
                    exceptionMap[exceptionType], exception);
            }
            else
            {
                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(
                    HttpStatusCode.InternalServerError, exception);
            }

        }
    }
}
