// Stand-in for the FendaLin Basic engine's script object without user interface, BasicNoUIObj
// (outside code: a whole Basic interpreter, not to be had here). It keeps the calls the project
// makes and behaves like an engine that is not there: module files are loaded (only checked to
// be there; a missing one is a load error), and every run raises the events a run raises (Begin, then
// ErrorAlert for the error, then End) and ends with an Error saying that the engine is not
// available, the way a call to an unreachable server fails. It executes no Basic code.
// The files of this folder are compiled into the FendaLin.Basic assembly together with the part's
// own files (FendaLin.Basic/FendaLin.Basic.csproj): the two reference each other's types.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using FendaLin.Basic.Classic;

namespace FendaLin.Basic
{
  public class BasicNoUIObj : IDisposable
  {
    internal const string NotAvailable =
      "The FendaLin Basic engine is not available in this build (stand-in): Basic code can't be executed.";

    private string loadedFile;
    private bool running;
    private int inEvent;
    private TraceConstants trace;

    public event EventHandler<EventArgs> Begin;
    public event EventHandler<EventArgs> End;
    public event EventHandler<EventArgs> DoEvents;
    public event EventHandler<EventArgs> ErrorAlert;
#pragma warning disable CS0067 // a run here never pauses: it can't get past its first line
    public event EventHandler<EventArgs> Pause_;
#pragma warning restore CS0067
    public event EventHandler<TextEventArgs> DebugTrace;

    /// <summary>The host's key for the engine; kept, nothing is unlocked by it here.</summary>
    public Guid Secret { get; set; }

    /// <summary>Error of the last load or run, null when it had none.</summary>
    public Error Error { get; private set; }

    /// <summary>True while the engine is calling one of the host's handlers.</summary>
    public bool InEvent
    {
      get { return inEvent > 0; }
    }

    /// <summary>
    /// True while a run is going on. Setting true runs the last loaded module; false ends a run.
    /// </summary>
    public bool Run
    {
      get { return running; }
      set
      {
        if (value && !running)
        {
          StartRun();
        }
        else if (!value)
        {
          running = false;
        }
      }
    }

    public void Initialize()
    {
      Error = null;
    }

    public void Trace(TraceConstants trace)
    {
      this.trace = trace;
    }

    // What the host hands to scripts (object models, extensions, named objects) is not kept:
    // no script runs here that could reach it.
    public void AddScriptableObjectModel(Type type)
    {
    }

    public void AddExtension(string extension, Assembly assembly)
    {
    }

    public void AddExtensionObject(string name, object obj)
    {
    }

    public bool LoadModule(string fileName)
    {
      return Load(fileName);
    }

    /// <summary>
    /// Loads the module and instances it, which runs its module-level code; null (and Error set)
    /// when that fails.
    /// </summary>
    public Module ModuleInstance(string fileName, bool option)
    {
      if (!Load(fileName) || !RunCode(fileName))
      {
        return null;
      }
      return new Module();
    }

    public virtual bool RunFile(string fileName)
    {
      return Load(fileName) && RunCode(fileName);
    }

    /// <summary>Value of an expression in the running script: there is never one here.</summary>
    public string Evaluate(string expression)
    {
      throw new InvalidOperationException(NotAvailable);
    }

    /// <summary>Engine state by name (e.g. "GetStack"); no script runs here, so it is empty.</summary>
    public Hashtable Query(string name)
    {
      return new Hashtable();
    }

    public void Dispose()
    {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      running = false;
    }

    /// <summary>What Run = true runs: the last loaded module.</summary>
    protected virtual void StartRun()
    {
      if (loadedFile == null)
      {
        SetError("", 0, "No module is loaded.");
        return;
      }
      RunCode(loadedFile);
    }

    /// <summary>Reads the file as a load does; a missing file is a load error.</summary>
    private bool Load(string fileName)
    {
      Error = null;
      if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
      {
        SetError(fileName, 0, "File not found: " + fileName);
        return false;
      }
      loadedFile = fileName;
      return true;
    }

    /// <summary>
    /// One run: Begin, then the error that no engine is here to execute the code (ErrorAlert),
    /// then End. name is the file the code is in, "" for code from the editor.
    /// </summary>
    protected bool RunCode(string name)
    {
      Error = null;
      running = true;
      Raise(Begin, EventArgs.Empty);
      TraceLine("Begin " + name);
      // A run gives the host a turn at its messages between statements.
      Raise(DoEvents, EventArgs.Empty);
      // The error belongs to the first line: nothing past it was looked at.
      SetError(name, 1, NotAvailable);
      running = false;
      TraceLine("End " + name);
      Raise(End, EventArgs.Empty);
      return false;
    }

    private void SetError(string file, int line, string text)
    {
      Error = new Error(file, line, -1, text, null);
      TraceLine(text);
      Raise(ErrorAlert, EventArgs.Empty);
    }

    private void TraceLine(string text)
    {
      if (trace != 0)
      {
        Raise(DebugTrace, new TextEventArgs(text));
      }
    }

    private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
    {
      if (handler == null)
      {
        return;
      }
      inEvent++;
      try
      {
        handler(this, e);
      }
      finally
      {
        inEvent--;
      }
    }
  }
}
