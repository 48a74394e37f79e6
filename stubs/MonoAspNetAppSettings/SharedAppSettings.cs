// Stands in for .NET Framework ASP.NET's application-wide appSettings. On .NET, the
// ConfigurationManager.AppSettings collection of a web application is one object for the whole
// application, so values the code sets at start-up (the Web API's Startup stores its encryption keys,
// EncryptionType, Version and the database's Portal/OAuth2 settings there) are seen by every later
// request. Mono's ASP.NET (6.8) keeps a separate collection per request path, in a cache that may drop
// it, so such values were lost on other routes (e.g. KSCrypt, first used on another route after a
// restart, found no keys). Before the application starts, this hands every appSettings request to one
// shared, writable collection built from Web.config's <appSettings>; all other sections still come
// from Mono's web configuration. The service host (032) and the tests call Initialize too: a program's
// appSettings under Mono are read-only and read anew each time, and they keep the keys there as well.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(MonoAspNetAppSettings.SharedAppSettings), "Initialize")]

namespace MonoAspNetAppSettings
{
    public static class SharedAppSettings
    {
        private const string AppSettingsSection = "appSettings";

        public static void Initialize()
        {
            // Only Mono's ASP.NET needs it; .NET's already shares the collection.
            if (Type.GetType("Mono.Runtime") == null) return;
            MethodInfo change = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo current = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var inner = current?.GetValue(null) as IInternalConfigSystem;
            if (change == null || inner == null || inner is SharedAppSettingsConfigSystem) return;
            // System.Web puts its own system in at its first use (a program's HttpUtility call, as
            // RestSharp makes), dropping this one: let it do so now, under a program's own system.
            typeof(System.Web.Configuration.WebConfigurationManager).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Static)?.Invoke(null, null);
            change.Invoke(null, new object[] { new SharedAppSettingsConfigSystem(inner) });
        }

        private sealed class SharedAppSettingsConfigSystem : IInternalConfigSystem
        {
            private readonly IInternalConfigSystem _inner;
            private readonly object _lock = new object();
            private NameValueCollection _appSettings;

            public SharedAppSettingsConfigSystem(IInternalConfigSystem inner)
            {
                _inner = inner;
            }

            public object GetSection(string configKey)
            {
                if (!string.Equals(configKey, AppSettingsSection, StringComparison.Ordinal))
                    return _inner.GetSection(configKey);
                lock (_lock)
                {
                    if (_appSettings == null)
                    {
                        object section = _inner.GetSection(configKey);
                        var fromFile = section as NameValueCollection
                                       ?? (section as ConfigurationSection)?.GetType().GetMethod("GetRuntimeObject", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(section, null) as NameValueCollection;
                        _appSettings = fromFile != null ? new NameValueCollection(fromFile) : new NameValueCollection();
                    }
                    return _appSettings;
                }
            }

            public void RefreshConfig(string sectionName)
            {
                if (string.Equals(sectionName, AppSettingsSection, StringComparison.Ordinal))
                {
                    lock (_lock) _appSettings = null;
                }
                _inner.RefreshConfig(sectionName);
            }

            public bool SupportsUserConfig
            {
                get { return _inner.SupportsUserConfig; }
            }
        }
    }
}
