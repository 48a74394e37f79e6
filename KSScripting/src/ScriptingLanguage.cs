/*
 * Static entry point for scripts: holds the current host and exposes its script context once
 * SetHost has run.
 */
namespace KSScripting
{
    [Scriptable]
    public static class ScriptingLanguage
    {
        public static IHost Host { get; private set; }

        [Scriptable]
        public static Scripting TheScriptContext
        {
            get { return Host.TheScriptContext; }
        }

        public static void SetHost(IHost host)
        {
            Host = host;
        }
    }
}
