/*
 * Global handler for exceptions that get past Web API's filters: it replaces the response with a
 * 500 whose body is the exception's full type name and message.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;

namespace DataWebApi.KSApiHandlers
{
    public class KSExceptionHandler : System.Web.Http.ExceptionHandling.ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(context.Exception.GetType().FullName + ": " + context.Exception.Message),
                ReasonPhrase = "Unhandled Exception from Exception Handler"
            };

            // Setting Result makes Web API send this response, and UnhandledExceptionResult just
            // returns the prepared message.
            context.Result = new UnhandledExceptionResult(context.Request, response);
        }
    }
}
