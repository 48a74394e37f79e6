// Stands in for Katana's start-up discovery (Microsoft.Owin.Host.SystemWeb / Owin.Loader): the class named by
// the "owin:AppStartup" app setting ("Namespace.Type" or "Namespace.Type, Assembly"; a trailing ".Method"
// names another method than Configuration) is created and its Configuration(IAppBuilder) builds the pipeline.
using System;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;
using System.Web.Configuration;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// The pipeline comes only from the owin:AppStartup setting: unlike Katana's loader, no
    /// OwinStartup attribute or convention-named Startup class is looked for, so a missing setting
    /// gives a null pipeline and the module adds no handlers.
    /// </summary>
    internal static class StartupLoader
    {
        internal const string AppStartupKey = "owin:AppStartup";
        private static readonly object _lock = new object();
        private static OwinPipeline _pipeline;
        private static bool _built;

        /// <summary>The application's pipeline, built on first use; null when no start-up class is configured.
        /// A start-up that throws is tried again by the next caller.</summary>
        internal static OwinPipeline GetPipeline()
        {
            lock (_lock)
            {
                if (!_built)
                {
                    string spec = WebConfigurationManager.AppSettings[AppStartupKey];
                    _pipeline = string.IsNullOrWhiteSpace(spec) ? null : OwinPipeline.Build(ResolveConfiguration(spec));
                    _built = true;
                }
                return _pipeline;
            }
        }

        internal static Action<IAppBuilder> ResolveConfiguration(string spec)
        {
            string typeName = spec.Trim();
            string assemblyName = null;
            int comma = typeName.IndexOf(',');
            if (comma >= 0)
            {
                assemblyName = typeName.Substring(comma + 1).Trim();
                typeName = typeName.Substring(0, comma).Trim();
            }

            string methodName = "Configuration";
            Type type = FindType(typeName, assemblyName);
            int dot = typeName.LastIndexOf('.');
            if (type == null && dot > 0)
            {
                type = FindType(typeName.Substring(0, dot), assemblyName);
                methodName = typeName.Substring(dot + 1);
            }
            if (type == null)
                throw new EntryPointNotFoundException(string.Format("The OWIN start-up class '{0}' named by the '{1}' app setting was not found.", spec, AppStartupKey));

            MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(IAppBuilder) }, null);
            if (method == null)
                throw new EntryPointNotFoundException(string.Format("The OWIN start-up class '{0}' has no public {1}(IAppBuilder) method.", type.FullName, methodName));

            return app =>
            {
                object instance = method.IsStatic ? null : Activator.CreateInstance(type);
                try
                {
                    method.Invoke(instance, new object[] { app });
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            };
        }

        private static Type FindType(string typeName, string assemblyName)
        {
            if (assemblyName != null)
                return Assembly.Load(assemblyName).GetType(typeName, false);
            Type type = Type.GetType(typeName, false);
            if (type != null) return type;
            foreach (Assembly assembly in ReferencedAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }
            return null;
        }

        private static Assembly[] ReferencedAssemblies()
        {
            try
            {
                return BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToArray();
            }
            catch (Exception)
            {
                // outside an ASP.NET application
                return AppDomain.CurrentDomain.GetAssemblies();
            }
        }
    }
}
