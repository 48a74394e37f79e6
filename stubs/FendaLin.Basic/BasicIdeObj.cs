// Stand-in for the FendaLin Basic engine's object with an editor window, BasicIdeObj (outside
// code, not to be had here). The engine part is BasicNoUIObj's stand-in (loads files, raises
// Begin/ErrorAlert/End for a run, executes no Basic code); the window is a plain WinForms form
// holding a BasicIdeCtl under its menu strip. Closing the window asks the host (CloseWindow) and
// then hides or minimizes it; the form itself lives until Dispose.
using System;
using System.Windows.Forms;
using FendaLin.Basic.Classic;

namespace FendaLin.Basic
{
  public class BasicIdeObj : BasicNoUIObj
  {
    private readonly BasicIdeCtl ctl = new BasicIdeCtl();
    private Form form;
    private string caption = "";

    public event EventHandler<CloseWindowEventArgs> CloseWindow;

    public BasicIdeObj()
    {
      ctl.Basic = this;
      ctl.Dock = DockStyle.Fill;
    }

    public bool ProjectMode { get; set; }

    /// <summary>Kept; the stand-in shows no taskbar icon of its own.</summary>
    public TaskbarIconModeConstants TaskbarIconMode { get; set; }

    /// <summary>Kept; the stand-in has no projects.</summary>
    public string DefaultProjectName { get; set; }

    public string Caption
    {
      get { return caption; }
      set
      {
        caption = value ?? "";
        if (form != null)
        {
          form.Text = caption;
        }
      }
    }

    /// <summary>The macro file in the editor; setting it loads the file into the editor.</summary>
    public string FileName
    {
      get { return ctl.FileName; }
      set { ctl.FileName = value; }
    }

    public bool Visible
    {
      get { return form != null && form.Visible; }
      set
      {
        if (value)
        {
          ActivateWindow();
        }
        else if (form != null)
        {
          form.Visible = false;
        }
      }
    }

    public IntPtr Handle
    {
      get { return Window.Handle; }
    }

    public int Left
    {
      get { return Window.Left; }
      set { Window.Left = value; }
    }

    public int Top
    {
      get { return Window.Top; }
      set { Window.Top = value; }
    }

    public int Width
    {
      get { return Window.Width; }
      set { Window.Width = value; }
    }

    public int Height
    {
      get { return Window.Height; }
      set { Window.Height = value; }
    }

    private Form Window
    {
      get
      {
        CreateOverlappedWindow();
        return form;
      }
    }

    /// <summary>Creates the (hidden) editor window once.</summary>
    public void CreateOverlappedWindow()
    {
      if (form != null)
      {
        return;
      }
      form = new Form();
      form.Text = caption;
      form.StartPosition = FormStartPosition.Manual;
      MenuStrip menu = new MenuStrip();
      form.Controls.Add(ctl);
      form.Controls.Add(menu);
      form.MainMenuStrip = menu;
      ctl.MergeMenu(menu);
      form.FormClosing += form_FormClosing;
    }

    /// <summary>Shows the editor window (creating it if needed) and brings it to the front.</summary>
    public void ActivateWindow()
    {
      CreateOverlappedWindow();
      if (form.WindowState == FormWindowState.Minimized)
      {
        form.WindowState = FormWindowState.Normal;
      }
      form.Show();
      form.Activate();
    }

    public void ExecuteMenuCommand(CommandConstants cmd)
    {
      ctl.ExecuteMenuCommand(cmd);
    }

    /// <summary>
    /// Whether the host may end now: not while the engine is inside one of its events, and not
    /// if the user keeps unsaved changes. Continue also ends a run.
    /// </summary>
    public ShutdownConstants Shutdown()
    {
      if (InEvent)
      {
        return ShutdownConstants.weShutdownCancel;
      }
      if (!ctl.QuerySave())
      {
        return ShutdownConstants.weShutdownWait;
      }
      Run = false;
      return ShutdownConstants.weShutdownContinue;
    }

    /// <summary>Ends the link to the host: a run is ended.</summary>
    public void Disconnect()
    {
      Run = false;
    }

    /// <summary>Runs the file with it in the editor, where its error is shown.</summary>
    public override bool RunFile(string fileName)
    {
      FileName = fileName;
      return base.RunFile(fileName);
    }

    /// <summary>A run from the editor runs the editor's macro.</summary>
    protected override void StartRun()
    {
      RunCode(ctl.FileName);
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (form != null)
      {
        form.FormClosing -= form_FormClosing;
        form.Dispose();
        form = null;
      }
      ctl.Dispose();
    }

    private void form_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (e.CloseReason != CloseReason.UserClosing)
      {
        return;
      }
      // The window belongs to this object: it is hidden (by the host) or minimized, not closed.
      e.Cancel = true;
      CloseWindowEventArgs args = new CloseWindowEventArgs();
      if (CloseWindow != null)
      {
        CloseWindow(this, args);
      }
      if (args.MinimizeWindow && form.Visible)
      {
        form.WindowState = FormWindowState.Minimized;
      }
    }
  }
}
