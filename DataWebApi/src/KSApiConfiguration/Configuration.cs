/*
 * Central startup wiring called from Application_Start: adds the global authorization and
 * exception filters, then applies route registration and handler and service registration to the
 * global HttpConfiguration.
 */
using System.Net.Http.Headers;
using System.Web.Http;

using DataWebApi.KSApiHandlers;
using DataWebApi.KSAPIFilters;
using KSLogger;

namespace DataWebApi.KSApiConfiguration
{
    public class Configuration
    {
        public static void ConfigureServices()
        {            
            // As global filters these cover every controller action, not only those deriving from
            // BaseController.
            GlobalConfiguration.Configuration.Filters.Add(new KSAuthorizationAttribute());
            GlobalConfiguration.Configuration.Filters.Add(new KSExceptionFilterAttribute());
            GlobalConfiguration.Configure(WebApiConfig.Register);
            GlobalConfiguration.Configure(KSApiConfiguration.RegisterHandlers.Register);
        }
    }
}
