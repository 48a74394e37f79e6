// Stands in for Katana's Microsoft.Owin.Cors.CorsOptions; only the allow-all policy the callers use
// (any origin, method and header; credentials allowed, so the caller's origin is echoed).
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        private static readonly CorsOptions _allowAll = new CorsOptions();

        internal CorsOptions()
        {
        }

        public static CorsOptions AllowAll { get { return _allowAll; } }
    }
}
