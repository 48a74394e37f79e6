// Stand-in for the FendaLin Basic engine's editor control, BasicIdeCtl (outside code, not to be
// had here). A plain WinForms control: a text box holding one macro file, an error pane, a status
// line, and the menu that the part's BasicIdeToolStripMenuItem builds and keeps up to date (Merge,
// Fixup) from a definition string. New/Open/Save/Save As/Exit work on the file; Run and End go to
// the engine stand-in (BasicNoUIObj), which can't execute Basic code, so a run ends with its error
// shown in the pane. No syntax colouring, debugger, sheets or recent-file list.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FendaLin.Basic.Classic;

namespace FendaLin.Basic
{
  public class BasicIdeCtl : UserControl
  {
    // "cmdid,shortcut,bitmapid:text\ndescription" items, '|' between, {...} for a drop-down. Merge
    // wants File first, Sheet second-last and Help last; 32760 marks a top-level menu title.
    private const string MenuDefinition =
      "32760,0,-1:&File{0,0,-1:&New\nStart a new macro|1,131151,-1:&Open...\nOpen a macro file" +
      "|2,131155,-1:&Save\nSave the macro|3,0,-1:Save &As...\nSave the macro under another name" +
      "|0,0,-1:-|89,0,-1:E&xit\nClose the window}" +
      "|32760,0,-1:&Macro{6,116,-1:&Run\tF5\nRun the macro|8,0,-1:&End\nEnd the running macro}" +
      "|32760,0,-1:&Sheet" +
      "|32760,0,-1:&Help{21,0,-1:&About...\nAbout this editor}";

    private const string FileFilter = "Basic macros (*.bas;*.wwb;*.wwm;*.wwp)|*.bas;*.wwb;*.wwm;*.wwp|All files (*.*)|*.*";

    private readonly TextBox editor = new TextBox();
    private readonly TextBox errors = new TextBox();
    private readonly StatusStrip status = new StatusStrip();
    private readonly ToolStripStatusLabel statusText = new ToolStripStatusLabel();
    private string fileName = "";
    private bool modified;

    /// <summary>The engine Run and End go to.</summary>
    internal BasicNoUIObj Basic { get; set; }

    public BasicIdeCtl()
    {
      editor.Multiline = true;
      editor.AcceptsTab = true;
      editor.WordWrap = false;
      editor.ScrollBars = ScrollBars.Both;
      editor.Font = new Font(FontFamily.GenericMonospace, 10f);
      editor.Dock = DockStyle.Fill;
      editor.TextChanged += (s, e) => modified = true;

      errors.Multiline = true;
      errors.ReadOnly = true;
      errors.ScrollBars = ScrollBars.Vertical;
      errors.Height = 80;
      errors.Dock = DockStyle.Bottom;
      errors.Visible = false;

      status.Items.Add(statusText);

      Controls.Add(editor);
      Controls.Add(errors);
      Controls.Add(status);
      editor.BringToFront();
    }

    /// <summary>The macro file in the editor, "" for a new one. Setting it loads the file.</summary>
    public string FileName
    {
      get { return fileName; }
      set
      {
        fileName = value ?? "";
        editor.Text = File.Exists(fileName) ? File.ReadAllText(fileName) : "";
        modified = false;
        errors.Visible = false;
      }
    }

    public bool DesignModeVisible
    {
      get { return false; }
    }

    /// <summary>No recent-file list is kept.</summary>
    public string[] FileMRU
    {
      get { return new string[0]; }
    }

    public int FileMRULimit
    {
      get { return FileMRU.Length; }
    }

    public string MacroCaption(string fileName)
    {
      return Path.GetFileName(fileName);
    }

    public bool IsMenuCommandEnabled(CommandConstants cmd)
    {
      switch (cmd)
      {
        case CommandConstants.FileSave:
          return modified;
        case CommandConstants.MacroRun:
          return Basic != null && !Basic.Run && editor.TextLength > 0;
        case CommandConstants.MacroEnd:
          return Basic != null && Basic.Run;
        default:
          return true;
      }
    }

    public bool IsMenuCommandChecked(CommandConstants cmd)
    {
      return false;
    }

    public void ExecuteMenuCommand(CommandConstants cmd)
    {
      switch (cmd)
      {
        case CommandConstants.FileNew:
          if (QuerySave())
          {
            FileName = "";
          }
          break;
        case CommandConstants.FileOpen:
          if (QuerySave())
          {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = FileFilter })
            {
              if (dialog.ShowDialog(this) == DialogResult.OK)
              {
                FileName = dialog.FileName;
              }
            }
          }
          break;
        case CommandConstants.FileSave:
          Save();
          break;
        case CommandConstants.FileSaveAs:
          SaveAs();
          break;
        case CommandConstants.FileExit:
          Form form = FindForm();
          if (form != null)
          {
            form.Close();
          }
          break;
        case CommandConstants.MacroRun:
          if (Basic != null)
          {
            Basic.Run = true;
          }
          break;
        case CommandConstants.MacroEnd:
          if (Basic != null)
          {
            Basic.Run = false;
          }
          break;
        case CommandConstants.HelpAbout:
          MessageBox.Show(this, "FendaLin Basic editor (stand-in). It edits and saves macro files; "
            + "the Basic engine that runs them is not part of this build.", "About");
          break;
        case CommandConstants.ShowError:
          ShowError(Basic == null ? null : Basic.Error);
          break;
      }
    }

    /// <summary>Builds this editor's menu into the window's menu strip.</summary>
    internal void MergeMenu(MenuStrip menuStrip)
    {
      BasicIdeToolStripMenuItem.Merge(menuStrip, MenuDefinition, null, 4,
        (s, e) =>
        {
          BasicIdeToolStripMenuItem item = (BasicIdeToolStripMenuItem)s;
          if (!item.HasDropDownItems)
          {
            ExecuteMenuCommand(item.CmdId);
          }
        },
        (s, e) => BasicIdeToolStripMenuItem.Fixup((ToolStripMenuItem)s, this),
        (s, e) => statusText.Text = ((BasicIdeToolStripMenuItem)s).Description,
        true, true, false, true);
    }

    /// <summary>
    /// Asks to save unsaved changes. False when the user cancels (or the save is cancelled).
    /// </summary>
    internal bool QuerySave()
    {
      if (!modified)
      {
        return true;
      }
      string name = fileName == "" ? "the new macro" : Path.GetFileName(fileName);
      switch (MessageBox.Show(this, "Save changes to " + name + "?", "Save", MessageBoxButtons.YesNoCancel))
      {
        case DialogResult.Yes:
          Save();
          return !modified;
        case DialogResult.No:
          return true;
        default:
          return false;
      }
    }

    private void Save()
    {
      if (fileName == "")
      {
        SaveAs();
        return;
      }
      File.WriteAllText(fileName, editor.Text);
      modified = false;
      statusText.Text = "Saved " + fileName;
    }

    private void SaveAs()
    {
      using (SaveFileDialog dialog = new SaveFileDialog { Filter = FileFilter, DefaultExt = "bas", FileName = fileName })
      {
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
          fileName = dialog.FileName;
          Save();
        }
      }
    }

    private void ShowError(Error error)
    {
      errors.Text = error == null ? "No error."
        : (error.File == "" ? "" : error.Line > 0 ? error.File + "(" + error.Line + "): " : error.File + ": ") + error.Text;
      errors.Visible = true;
    }
  }
}
