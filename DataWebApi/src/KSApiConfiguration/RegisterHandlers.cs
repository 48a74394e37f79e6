/*
 * Adds the request and response inspector to the message pipeline and replaces the default Web API
 * exception logger and exception handler with the custom ones.
 */
using System.Web.Http;
using DataWebApi.KSApiHandlers;

namespace DataWebApi.KSApiConfiguration
{
    public class RegisterHandlers
    {
        public static void Register(HttpConfiguration config)
        {
            config.MessageHandlers.Add(new KSMessageInspector());
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new KSExceptionLogger());
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new KSExceptionHandler());
        }
    }
}
