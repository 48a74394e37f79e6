// Stands in for Katana's Owin.AppBuilderUseExtensions (Microsoft.Owin.dll): app.Use((context, next) => ...).
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            // Unlike Katana, a null app is not checked here and gives NullReferenceException.
            if (handler == null) throw new ArgumentNullException("handler");
            return app.Use(typeof(LambdaMiddleware), handler);
        }

        private sealed class LambdaMiddleware : OwinMiddleware
        {
            private readonly Func<IOwinContext, Func<Task>, Task> _handler;

            public LambdaMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler) : base(next)
            {
                _handler = handler;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _handler(context, () => Next.Invoke(context));
            }
        }
    }
}
