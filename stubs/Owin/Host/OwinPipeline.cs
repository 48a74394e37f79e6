// Stands in for the pipeline Katana builds from IAppBuilder (Microsoft.Owin.Host.SystemWeb's app builder):
// the middleware in the order Startup.Configuration added them, ending in a step that hands the request
// back to ASP.NET.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Unlike Katana's app builder, Use accepts only OwinMiddleware subclasses (created with the
    /// next middleware followed by the extra arguments) and Func&lt;OwinMiddleware,
    /// OwinMiddleware&gt; factories, and throws NotSupportedException for other forms such as OWIN
    /// AppFunc delegates.
    /// </summary>
    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _middleware = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public AppBuilder()
        {
            Properties = new Dictionary<string, object>(StringComparer.Ordinal) { { "owin.Version", "1.0" } };
        }

        public IDictionary<string, object> Properties { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null) throw new ArgumentNullException("middleware");
            var factory = middleware as Func<OwinMiddleware, OwinMiddleware>;
            var type = middleware as Type;
            if (factory == null && type != null && typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                object[] arguments = args ?? new object[0];
                factory = next => (OwinMiddleware)Activator.CreateInstance(type, new object[] { next }.Concat(arguments).ToArray());
            }
            if (factory == null)
                throw new NotSupportedException("Middleware must be an OwinMiddleware type or a Func<OwinMiddleware, OwinMiddleware>: " + middleware);
            _middleware.Add(factory);
            return this;
        }

        internal OwinPipeline Build()
        {
            OwinMiddleware first = new PassToAspNet();
            for (int i = _middleware.Count - 1; i >= 0; i--)
                first = _middleware[i](first);
            return new OwinPipeline(first);
        }

        private sealed class PassToAspNet : OwinMiddleware
        {
            public PassToAspNet() : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                ((OwinContext)context).PassedToAspNet = true;
                return Task.FromResult<object>(null);
            }
        }
    }

    internal sealed class OwinPipeline
    {
        private readonly OwinMiddleware _first;

        internal OwinPipeline(OwinMiddleware first)
        {
            _first = first;
        }

        internal static OwinPipeline Build(Action<IAppBuilder> configuration)
        {
            var builder = new AppBuilder();
            configuration(builder);
            return builder.Build();
        }

        /// <summary>Runs the middleware for one request; true when they handed it on to ASP.NET,
        /// false when one of them answered it.</summary>
        internal async Task<bool> RunAsync(OwinContext context)
        {
            await _first.Invoke(context);
            if (!context.PassedToAspNet)
                context.OwinResponse.FireSendingHeaders();
            return context.PassedToAspNet;
        }
    }
}
