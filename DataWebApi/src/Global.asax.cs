/*
 * Runs once at application start and hands all Web API setup to Configuration.ConfigureServices.
 */
using System.Web.Http;
using DataWebApi.KSApiConfiguration;
using KSLogger;
using Microsoft.Owin.Security.OAuth;


namespace DataWebApi
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            Configuration.ConfigureServices();
        }
    }
}
