// Stand-in for the FendaLin Basic engine's Module object (outside code, not to be had here): an
// instanced module that BasicNoUIObj.ModuleInstance hands back. The stand-in never gets one
// instanced (instancing runs Basic code, which it can't execute), so the type is only there for
// the callers' declarations.
using System;

namespace FendaLin.Basic
{
  public class Module : IDisposable
  {
    internal Module()
    {
    }

    public void Dispose()
    {
    }
  }
}
