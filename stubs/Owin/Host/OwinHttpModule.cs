// Stands in for Katana's Microsoft.Owin.Host.SystemWeb: an IHttpModule registered before the application
// starts (PreApplicationStartMethod + HttpApplication.RegisterModule, which is what DynamicModuleUtility does
// on .NET 4) that runs the OWIN pipeline for each request after ASP.NET's own authentication
// (PostAuthenticateRequest). A request that a middleware answers (token endpoint, CORS preflight) ends
// there; every other request goes on to its ASP.NET handler (Web API) with the user the middleware set.
// "owin:AutomaticAppStartup" = "false" turns it off, as under Katana.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;

[assembly: PreApplicationStartMethod(typeof(Microsoft.Owin.Host.SystemWeb.PreApplicationStart), "Initialize")]

namespace Microsoft.Owin.Host.SystemWeb
{
    public static class PreApplicationStart
    {
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            if (string.Equals(WebConfigurationManager.AppSettings["owin:AutomaticAppStartup"], "false", StringComparison.OrdinalIgnoreCase))
                return;
            HttpApplication.RegisterModule(typeof(OwinHttpModule));
        }
    }

    public sealed class OwinHttpModule : IHttpModule
    {
        private const string ContextKey = "owin.Context";
        private OwinPipeline _pipeline;

        public void Init(HttpApplication application)
        {
            _pipeline = StartupLoader.GetPipeline();
            if (_pipeline == null) return;
            var helper = new EventHandlerTaskAsyncHelper(RunPipelineAsync);
            application.AddOnPostAuthenticateRequestAsync(helper.BeginEventHandler, helper.EndEventHandler);
            application.PostAuthenticateRequest += SetThreadPrincipal;
            application.PreSendRequestHeaders += OnPreSendRequestHeaders;
        }

        private async Task RunPipelineAsync(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            HttpContext httpContext = application.Context;
            var context = new OwinContext(new HttpContextWrapper(httpContext));
            httpContext.Items[ContextKey] = context;
            // Note: Mono's ASP.NET has no synchronization context, so code of a middleware that runs after an
            // `await` that really waits finds HttpContext.Current null (the IOwinContext still works).
            bool passOn = await _pipeline.RunAsync(context);
            if (!passOn)
                application.CompleteRequest();
        }

        // A principal set inside the async pipeline does not flow out of it (the execution context is
        // restored when the async method returns), and Mono does not take it over from HttpContext.User:
        // set it again on the request's thread once the pipeline has run.
        private static void SetThreadPrincipal(object sender, EventArgs e)
        {
            HttpContext httpContext = ((HttpApplication)sender).Context;
            if (httpContext.User != null)
                Thread.CurrentPrincipal = httpContext.User;
        }

        private static void OnPreSendRequestHeaders(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context.Items[ContextKey] as OwinContext;
            if (context != null)
                context.OwinResponse.FireSendingHeaders();
        }

        public void Dispose()
        {
        }
    }
}
