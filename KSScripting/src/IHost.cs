/*
 * Contract a script host fulfils: supplying the script context and logging text.
 */
namespace KSScripting
{
    public interface IHost
    {
        Scripting TheScriptContext { get; }
        void Log(string text);
    }
}
