// Stands in for Katana's Owin.IAppBuilder (Owin.dll): the builder a Startup.Configuration(IAppBuilder) fills.
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware: a type derived from Microsoft.Owin.OwinMiddleware (created with the
        /// next middleware and <paramref name="args"/>) or a Func&lt;OwinMiddleware, OwinMiddleware&gt;.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
