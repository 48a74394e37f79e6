/*
 * Exception logger registered in place of the default: it reads the controller type and request
 * from the context, then delegates to the base Log.
 */
using KSLogger;
using System;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;


namespace DataWebApi.KSApiHandlers
{
    public class KSExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            // Any failure while walking the context, e.g. a null ActionContext when the exception
            // arose outside a controller action, is swallowed so logging cannot change the
            // response.
            try
            {
                var controller = context.ExceptionContext.ActionContext.ControllerContext.ControllerDescriptor.ControllerType.FullName;
                var request = context.ExceptionContext.ActionContext.ControllerContext.Request;
                base.Log(context);
            }
            catch (Exception)
            {
            }
        }
    }
}
