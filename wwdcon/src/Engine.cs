/*
 * Turns command-line switches into a mode, a script file name and a window title, then runs that
 * script directly or through the BasicIdeObj editor window. Run pumps Windows messages until two
 * shared flags are both false: running, which the Begin and End events set, and visible, which
 * Activate and Deactivate set. Quit and the CloseWindow handler ask the object to shut down. On a
 * cancelled shutdown they arm a 100 ms timer, which calls Quit again once no script event is in
 * progress. Construct, then Run, then Dispose.
 */
using System;
using System.Windows.Forms;
using FendaLin.Basic;
using FendaLin.Basic.Classic;

namespace wwdcon
{
  internal class Engine : IDisposable
  {
    /// <summary>
    /// RunMode is the default and runs the file without opening the editor window; EditMode is
    /// forced whenever no file name is given.
    /// </summary>
    enum Mode { EditMode, DebugMode, RunMode }

    private string fileName;
    private BasicIdeObj basicIdeObj = new BasicIdeObj();
    private string errorMessage;
    /// <summary>
    /// True from the Begin event to the End event, so Run keeps waiting while a script executes
    /// even if the window is hidden.
    /// </summary>
    private bool running;
    private Timer timer = new Timer();
    private Mode mode = Mode.RunMode;
    private bool project = true;
    private bool visible;
    private string title = "FendaLin Director/Console";

    public string Title
    {
      get { return title; }
    }

    public Engine(string[] args)
    {
      basicIdeObj.Secret = new Guid("{00000000-0000-0000-0000-000000000000}");
      basicIdeObj.Initialize();
      basicIdeObj.Begin += new EventHandler<EventArgs>(basicIdeObj_Begin);
      basicIdeObj.End += new EventHandler<EventArgs>(basicIdeObj_End);
      basicIdeObj.DebugTrace += new EventHandler<TextEventArgs>(basicIdeObj_DebugTrace);
      basicIdeObj.DoEvents += new EventHandler<EventArgs>(basicIdeObj_DoEvents);
      basicIdeObj.ErrorAlert += basicIdeObj_ErrorAlert;
      basicIdeObj.CloseWindow += basicIdeObj_CloseWindow;
      timer.Tick += new EventHandler(timer_Tick);
      timer.Interval = 100;

      // Parse command line switches
      for (int i = 0; i < args.Length; i++)
      {
        string s = args[i];
        // Only the first plain argument becomes the file name. A later one, or any argument
        // starting with '-', matches no switch below and becomes the invalid-switch error, so
        // "a.wwb b.wwb" records "Invalid switch: b.wwb".
        if (fileName == null && s[0] != '/' && s[0] != '-')
        {
          fileName = s;
        }
        else if (string.Compare(s, "/debug", true) == 0)
        {
          mode = Mode.DebugMode;
        }
        else if (string.Compare(s, "/edit", true) == 0)
        {
          mode = Mode.EditMode;
        }
        else if (string.Compare(s, "/run", true) == 0)
        {
          mode = Mode.RunMode;
        }
        else if (string.Compare(s, "/project=no", true) == 0)
        {
          project = false;
        }
        else if (string.Compare(s, "/trace", true) == 0)
        {
          basicIdeObj.Trace(TraceConstants.weTraceAll);
        }
        else if (s.Length >= 7 && string.Compare(s.Substring(0, 7), "/title=", true) == 0)
        {
          // Each /title= appends, so "/title=a\b" gives "FendaLin Director/Console/a/b".
          title += "/" + s.Substring(7).Replace('\\', '/');
        }
        else if (errorMessage == null)
        {
          // Only the first unrecognised argument is kept; Run prints it and returns before loading
          // anything.
          errorMessage = "Invalid switch: " + s;
        }
      }
      // Applied after the loop, so switch order does not matter, and repeated mode switches leave
      // the last one in effect.
      basicIdeObj.ProjectMode = project;
      if (fileName == null)
        mode = Mode.EditMode;

      basicIdeObj.Caption = title;
      basicIdeObj.TaskbarIconMode = FendaLin.Basic.TaskbarIconModeConstants.weTiDbClickVisible
        | FendaLin.Basic.TaskbarIconModeConstants.weTiMenuActivateForm
        | FendaLin.Basic.TaskbarIconModeConstants.weTiAlwaysShow;
      basicIdeObj.DefaultProjectName = ".wwp|wwm";

    }

    /// <summary>
    /// Called from Run, from the ErrorAlert handler and from scripts through Ide. It places the
    /// window an eighth of the screen in from the top-left and sizes it to half the screen: on a
    /// 1920x1080 screen at 0,0 it sits at 240,135 with size 960x540.
    /// </summary>
    public void Activate()
    {
      basicIdeObj.CreateOverlappedWindow();
      basicIdeObj.ActivateWindow();
      visible = basicIdeObj.Visible;

      System.Drawing.Rectangle desktopRect = Screen.FromHandle(basicIdeObj.Handle).Bounds;
      basicIdeObj.Left = desktopRect.Left + desktopRect.Width / 8;;
      basicIdeObj.Top = desktopRect.Top + desktopRect.Height / 8;
      basicIdeObj.Width = desktopRect.Width / 2;
      basicIdeObj.Height = desktopRect.Height / 2;;
    }

    /// <summary>
    /// Clearing visible lets Run's loop end once no script is running.
    /// </summary>
    public void Deactivate()
    {
      basicIdeObj.Visible = false;
      visible = false;
    }

    public void Run()
    {
      if (errorMessage != null)
      {
        Console.WriteLine(errorMessage);
        return;
      }

      // Extensions are registered before any file runs, so scripts started below can already use
      // them.
      basicIdeObj.AddExtension("$Feature StoreUTF-8 True", null);

      // Adds this assembly's types and an Ide instance under the name "Ide", which gives scripts a
      // way to call back into this engine.
      basicIdeObj.AddExtension("#", typeof(Ide).Assembly);
      basicIdeObj.AddExtensionObject("Ide", new Ide(this));

      if (mode == Mode.RunMode && fileName != null)
      {
        basicIdeObj.RunFile(fileName);
      }
      else
      {
        if (fileName != null)
          basicIdeObj.FileName = fileName;
        Activate();
        if (mode == Mode.DebugMode)
          basicIdeObj.Run = true;
      }
      // Join on the current thread never completes, so it only waits up to 50 ms before DoEvents
      // pumps pending window messages.
      while (running || visible)
      {
        System.Threading.Thread.CurrentThread.Join(50);
        Application.DoEvents();
      }
    }

    /// <summary>
    /// On Continue, the script is stopped and the window hidden. On Cancel, the script is stopped
    /// and the timer repeats this call later. Any other result changes nothing here.
    /// </summary>
    public void Quit()
    {
      switch (basicIdeObj.Shutdown())
      {
        case FendaLin.Basic.ShutdownConstants.weShutdownContinue:
          basicIdeObj.Run = false;
          Deactivate();
          break;

        case FendaLin.Basic.ShutdownConstants.weShutdownCancel:
          basicIdeObj.Run = false;
          timer.Enabled = true;
          break;
      }
    }

    private void basicIdeObj_Begin(object sender, EventArgs e)
    {
      running = true;
    }

    private void basicIdeObj_DebugTrace(object sender, TextEventArgs e)
    {
      Console.WriteLine(e.Text);
    }

    private void basicIdeObj_DoEvents(object sender, EventArgs e)
    {
      Application.DoEvents();
    }

    private void basicIdeObj_End(object sender, EventArgs e)
    {
      running = false;
    }

    private void basicIdeObj_ErrorAlert(object sender, EventArgs e)
    {
      Activate();
      basicIdeObj.ExecuteMenuCommand(CommandConstants.weCommandRunLoadErrors);
    }

    void basicIdeObj_CloseWindow(object sender, CloseWindowEventArgs e)
    {
      // Each handled result stops the window from minimising. Only Continue hides it, and Cancel
      // arms the retry timer.
      switch (basicIdeObj.Shutdown())
      {
        case ShutdownConstants.weShutdownContinue:
          e.MinimizeWindow = false;
          Deactivate();
          break;

        case ShutdownConstants.weShutdownCancel:
          e.MinimizeWindow = false;
          timer.Enabled = true;
          break;

        case ShutdownConstants.weShutdownWait:
          e.MinimizeWindow = false;
          break;
      }
    }

    /// <summary>
    /// The timer is disabled before Quit, so each arming causes at most one retry. A retry waits
    /// while InEvent is true.
    /// </summary>
    private void timer_Tick(object sender, EventArgs e)
    {
      if (!basicIdeObj.InEvent)
      {
        timer.Enabled = false;
        Quit();
      }
    }

    /// <summary>
    /// A freshly created delegate for the same method and target matches the stored one, so these
    /// removals work. Nulling the object makes a second Dispose do nothing.
    /// </summary>
    public void Dispose()
  {
    if (basicIdeObj != null)
    {
      basicIdeObj.Begin -= new EventHandler<EventArgs>(basicIdeObj_Begin);
      basicIdeObj.End -= new EventHandler<EventArgs>(basicIdeObj_End);
      basicIdeObj.DebugTrace -= new EventHandler<TextEventArgs>(basicIdeObj_DebugTrace);
      basicIdeObj.DoEvents -= new EventHandler<EventArgs>(basicIdeObj_DoEvents);
      basicIdeObj.ErrorAlert -= basicIdeObj_ErrorAlert;
      basicIdeObj.CloseWindow -= basicIdeObj_CloseWindow;
      timer.Tick -= new EventHandler(timer_Tick);
      basicIdeObj.Disconnect();
      basicIdeObj.Dispose();
      basicIdeObj = null;
      timer.Dispose();
      timer = null;
    }
  }
}
}
