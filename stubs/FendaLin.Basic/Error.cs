// Stand-in for the FendaLin Basic engine's Error object (outside code, not to be had here): the
// error of the last load or run, as BasicNoUIObj.Error gives it to the host.
using System;

namespace FendaLin.Basic
{
  public class Error
  {
    /// <summary>File the error is in ("" when the code came from the editor without a file).</summary>
    public string File { get; private set; }

    /// <summary>1-based line, or 0 when the error is not in a line (e.g. the file is missing).</summary>
    public int Line { get; private set; }

    /// <summary>Position in the line, or -1 when there is none.</summary>
    public int Offset { get; private set; }

    public string Text { get; private set; }

    /// <summary>Exception thrown by host code that a script called, if that caused the error.</summary>
    public Exception InnerException { get; private set; }

    /// <summary>The error as an exception for the host to throw.</summary>
    public Exception Exception
    {
      get
      {
        string where = string.IsNullOrEmpty(File) ? "" : Line > 0 ? File + "(" + Line + "): " : File + ": ";
        return new Exception(where + Text, InnerException);
      }
    }

    internal Error(string file, int line, int offset, string text, Exception innerException)
    {
      File = file ?? "";
      Line = line;
      Offset = offset;
      Text = text;
      InnerException = innerException;
    }
  }
}
