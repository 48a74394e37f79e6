// Stands in for Katana's Owin.CorsExtensions (Microsoft.Owin.Cors): app.UseCors(CorsOptions.AllowAll).
using Microsoft.Owin.Cors;

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(typeof(CorsMiddleware), options);
        }
    }
}
