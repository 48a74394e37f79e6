/*
 * Event argument classes pass data between code that raises an event and its handlers; every class
 * except NamespaceDoc derives from EventArgs. Readonly fields are inputs fixed by the constructor.
 * Public writable fields are the ones a handler can change before the raiser reads the object
 * again. Where a constructor sets a writable field to a non-default value, that value is what
 * stays if no handler touches it.
 */
using System;

namespace FendaLin.Basic.Classic
{
  public class AdjustReturnTypeEventArgs:EventArgs
  {
    public readonly string FullDataTypeName;

    public readonly string Method;

    /// <summary>
    /// Unlike FullDataTypeName and Method, ReturnType is writable, so a handler can replace the
    /// type passed to the constructor.
    /// </summary>
    public string ReturnType;

    public AdjustReturnTypeEventArgs(string fullDataTypeName, string method, string returnType)
    {
      this.FullDataTypeName = fullDataTypeName;
      this.Method = method;
      this.ReturnType = returnType;
    }
  }
  public class CloseSheetEventArgs : EventArgs
  {
    public readonly int Sheet;

    public Int32 Cancel;

    public CloseSheetEventArgs(int sheet)
    {
      this.Sheet = sheet;
      // Cancel is an integer here, not a bool, and starts at -2.
      this.Cancel = -2;
    }
  }
  public class CloseWindowEventArgs : EventArgs
  {
    /// <summary>
    /// Writable, so a handler can change the default the constructor sets.
    /// </summary>
    public bool MinimizeWindow;

    public CloseWindowEventArgs()
    {
      // Minimizing is the default. A handler sets false to choose otherwise.
      MinimizeWindow = true;
    }
  }
  public class TextEventArgs : EventArgs
  {
    public readonly string Text;
    public TextEventArgs(string text)
    {
      Text = text;
    }
  }
  public class DesignModeEventArgs : EventArgs
  {
    /// <summary>
    /// The constructor leaves Cancel alone, so it starts false, the bool default.
    /// </summary>
    public bool Cancel;

    public DesignModeEventArgs()
    {
    }
  }
  public class ErrorLogEventArgs : EventArgs
  {
    public readonly int Index;

    public ErrorLogEventArgs(int index)
    {
      this.Index = index;
    }
  }
  public class GetMacroCaptionEventArgs : EventArgs
  {
    public string Caption;

    public GetMacroCaptionEventArgs(string fileName)
    {
      // Caption starts as the file name. A handler may replace it with display text.
      this.Caption = fileName;
    }
  }
  public class GetMacroNameEventArgs : EventArgs
  {
    public readonly bool OpenDialog;
    public readonly string DefaultExt;
    public readonly string Filter;
    /// <summary>
    /// FileName starts as the value passed in, and a handler may overwrite it; the readonly fields
    /// above it cannot change.
    /// </summary>
    public string FileName;
    /// <summary>
    /// Handled is not set by the constructor, so it stays false unless a handler sets it.
    /// </summary>
    public bool Handled;

    public GetMacroNameEventArgs(bool openDialog, string defaultExt, string filter, string fileName)
    {
      this.OpenDialog = openDialog;
      this.DefaultExt = defaultExt;
      this.Filter = filter;
      this.FileName = fileName;
    }
  }
  public class HelpEventArgs : EventArgs
  {
    public readonly string Text;
    /// <summary>
    /// Starts false, because the constructor sets only Text.
    /// </summary>
    public bool Cancel;
    public HelpEventArgs(string text)
    {
      Text = text;
    }
  }
  public class IdeUpdateEventArgs : EventArgs
  {
    public readonly IdeElementConstants IdeElement;

    public IdeUpdateEventArgs(IdeElementConstants ideElement)
    {
      IdeElement = ideElement;
    }
  }
  public class MacroEventArgs : EventArgs
  {
    public readonly string FileName;

    /// <summary>
    /// The explicit base() call changes nothing; the parameterless EventArgs constructor runs
    /// either way.
    /// </summary>
    public MacroEventArgs(string fileName) : base()
    {
      this.FileName = fileName;
    }
  }
  public class MapMacroNameEventArgs : EventArgs
  {
    public readonly string BaseName;
    /// <summary>
    /// FileName starts as the constructor argument and may be replaced; BaseName stays fixed.
    /// </summary>
    public string FileName;

    public MapMacroNameEventArgs(string baseName, string fileName)
    {
      this.BaseName = baseName;
      this.FileName = fileName;
    }
  }
  public class ModalDialogEventArgs : EventArgs
  {
    public readonly bool Displayed;
    public ModalDialogEventArgs(bool displayed)
    {
      this.Displayed = displayed;
    }
  }
  public class NewInstanceEventArgs : EventArgs
  {
    public readonly string FileName;
    public readonly string Param;
    /// <summary>
    /// The constructor never sets Obj, so it is null unless a handler assigns an object.
    /// </summary>
    public object Obj;

    public NewInstanceEventArgs(string fileName, string param)
    {
      this.FileName = fileName;
      this.Param = param;
    }
  }
  public class OpenSheetEventArgs : EventArgs
  {
    public readonly int Sheet;

    public OpenSheetEventArgs(int sheet)
    {
      this.Sheet = sheet;
    }
  }
  public class OverrideMenuCommandEventArgs : EventArgs
  {
    public readonly CommandConstants CmdId;
    /// <summary>
    /// Starts false, since the constructor sets only CmdId.
    /// </summary>
    public bool Cancel;

    public OverrideMenuCommandEventArgs(CommandConstants cmdId)
    {
      this.CmdId = cmdId;
    }
  }
  public class OverrideModalWindowOwnerEventArgs : EventArgs
  {
    /// <summary>
    /// Raw window handle of the owner for modal windows. A handler may replace it.
    /// </summary>
    public IntPtr OwnerHandle;

    public OverrideModalWindowOwnerEventArgs(IntPtr ownerHandle)
    {
      this.OwnerHandle = ownerHandle;
    }
  }
  public class OverrideTypeLibHelpEventArgs : EventArgs
  {
    public readonly string TypeLibGUID;
    public readonly int HelpContext;
    /// <summary>
    /// Starts false; only TypeLibGUID and HelpContext come from the constructor.
    /// </summary>
    public bool Cancel;

    public OverrideTypeLibHelpEventArgs(string typeLibGUID, int helpContext)
    {
      this.TypeLibGUID = typeLibGUID;
      this.HelpContext = helpContext;
    }
  }
  public class ParsePropertiesEventArgs : EventArgs
  {
    public readonly string FileName;
    public readonly string Properties;
    /// <summary>
    /// Starts false; FileName and Properties are the only values set at construction.
    /// </summary>
    public bool Cancel;

    public ParsePropertiesEventArgs(string fileName, string properties)
    {
      this.FileName = fileName;
      this.Properties = properties;
    }
  }
  public class ReadMacroEventArgs : EventArgs
  {
    public readonly string FileName;
    /// <summary>
    /// Code starts null and Changed starts false until a handler assigns them; only FileName is set
    /// at construction.
    /// </summary>
    public string Code;
    public bool Changed;
    public bool Cancel;

    public ReadMacroEventArgs(string fileName)
    {
      this.FileName = fileName;
      // Cancel starts true. A handler must clear it for Code and Changed to be used.
      this.Cancel = true;
    }
  }
  public class ReceivedAppSyncMessageEventArgs:EventArgs
  {
    public readonly string Data;
    /// <summary>
    /// Data and Id are both fixed at construction and reach a handler together as one message.
    /// </summary>
    public readonly int Id;

    public ReceivedAppSyncMessageEventArgs(string data, int id)
    {
      this.Data = data;
      this.Id = id;
    }
  }
  public class StatusBarEventArgs : EventArgs
  {
    public readonly string Text;
    public readonly bool Alert;
    public bool Handled;
    public StatusBarEventArgs(string text, bool alert)
    {
      Text = text;
      Alert = alert;
      // Handled starts true. A handler sets it false to refuse the status text.
      Handled = true;
    }
  }
  public class SynchronizingEventArgs:EventArgs
  {
    public readonly string Param;
    public readonly int Id;

    public SynchronizingEventArgs(string param, int id)
    {
      this.Param = param;
      this.Id = id;
    }
  }
  public class UpdatePropertiesEventArgs:EventArgs
  {
    public readonly string FileName;
    /// <summary>
    /// Properties starts as the string passed in and stays writable, so a handler can replace it;
    /// FileName cannot change.
    /// </summary>
    public string Properties;

    public UpdatePropertiesEventArgs(string fileName, string properties)
    {
      this.FileName = fileName;
      this.Properties = properties;
    }
  }
  public class WriteMacroEventArgs : EventArgs
  {
    public readonly string FileName;
    /// <summary>
    /// Code is readonly here, so a handler can read the text but not change it.
    /// </summary>
    public readonly string Code;
    public bool Cancel;

    public WriteMacroEventArgs(string fileName, string code)
    {
      this.FileName = fileName;
      this.Code = code;
      // Cancel starts true. A handler must clear it to show it wrote the code.
      this.Cancel = true;
    }
  }
  public class GetAssemblyNamesEventArgs:EventArgs
  {
    /// <summary>
    /// The array is null until a handler assigns one, so code reading it after the event must
    /// handle null.
    /// </summary>
    public string[] AssemblyNames;

    public GetAssemblyNamesEventArgs()
    {
    }
  }
  public class NamespaceDoc
  {
    /// <summary>
    /// The internal constructor means only code in the same assembly can create an instance.
    /// </summary>
    internal NamespaceDoc()
    {
    }
  }
}
