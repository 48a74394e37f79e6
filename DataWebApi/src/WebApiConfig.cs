/*
 * Registers routes: attribute routes first, then a conventional api/{controller}/{id} route, then
 * a named "Chart" route.
 */
using KSLogger;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace DataWebApi
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            // Because id is optional, both api/tables and api/tables/5 match, and the controller
            // segment selects the controller class by name.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            //data analytics -chart
            var route = config.Routes.CreateRoute("home/sampleChart", new { id = RouteParameter.Optional }, null);
            // The template has no placeholders, so only the literal path home/sampleChart matches
            // this route.
            config.Routes.Add("Chart", route);
        }
    }
}
