// Stand-in for the FendaLin Basic engine's (outside code, not to be had here) enumerations that
// the project names: trace, taskbar-icon and shutdown constants of BasicIdeObj, and the IDE element
// kinds that the part's IdeUpdateEventArgs carries. Only the members the callers use; the values are
// this stand-in's own (nothing stores them).
using System;

namespace FendaLin.Basic
{
  /// <summary>What BasicNoUIObj.Trace turns on; anything but none raises DebugTrace lines.</summary>
  [Flags]
  public enum TraceConstants
  {
    weTraceAll = -1,
  }

  /// <summary>How the editor window's taskbar icon behaves (kept, not acted on).</summary>
  [Flags]
  public enum TaskbarIconModeConstants
  {
    weTiDbClickVisible = 1,
    weTiMenuActivateForm = 2,
    weTiAlwaysShow = 4,
  }

  /// <summary>Answer of BasicIdeObj.Shutdown.</summary>
  public enum ShutdownConstants
  {
    /// <summary>Nothing holds the engine: the host may hide the window and end.</summary>
    weShutdownContinue = 0,
    /// <summary>The engine is inside one of its events: ask again once InEvent is false.</summary>
    weShutdownCancel = 1,
    /// <summary>The user kept the window (declined to drop unsaved changes).</summary>
    weShutdownWait = 2,
  }

  /// <summary>IDE element an IdeUpdate event is about (no member is named by the project).</summary>
  public enum IdeElementConstants
  {
  }
}
