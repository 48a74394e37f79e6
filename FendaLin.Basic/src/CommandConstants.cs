using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace FendaLin.Basic
{
  /// <summary>
  /// Command ids. Menu definitions give them as decimal numbers parsed as Int16, so every value
  /// must stay within 0..32767. The numeric order does not follow menu order, so new commands need
  /// unused numbers rather than a renumbering. FileMRU1 to FileMRU9 must remain the consecutive run
  /// 77..85, because Fixup finds each recent-file slot by subtracting FileMRU1 and range-checks
  /// against FileMRU9. Fixup also picks out MacroDesignMode by value. The high values from 32753 to
  /// 32767 name internal actions rather than menu entries.
  /// </summary>
  [Description("Basic menu command constants.")]
  public enum CommandConstants : int
  {
    /// <summary>
    /// File|New menu command.
    /// </summary>
    [Description("File|New menu command.")]
    FileNew                               = 0,

    /// <summary>
    /// File|New Module|Code Module menu command.
    /// </summary>
    [Description("File|New Module|Code Module menu command.")]
    FileNewCodeModule                     = 47,

    /// <summary>
    /// File|New Module|Object Module menu command.
    /// </summary>
    [Description("File|New Module|Object Module menu command.")]
    FileNewObjectModule                   = 48,

    /// <summary>
    /// File|New Module|Class Module menu command.
    /// </summary>
    [Description("File|New Module|Class Module menu command.")]
    FileNewClassModule                    = 49,

    /// <summary>
    /// File|New Module|Macro menu command.
    /// </summary>
    [Description("File|New Module|Macro menu command.")]
    FileNewMacro                          = 92,

    /// <summary>
    /// File|New|Executable Project menu command.
    /// </summary>
    [Description("File|New|Executable Project menu command.")]
    FileNewExecutableProject              = 93,

    /// <summary>
    /// File|New|Library Project menu command.
    /// </summary>
    [Description("File|New|Library Project menu command.")]
    FileNewLibraryProject                 = 94,

    /// <summary>
    /// File|New|Compiled Executable Project menu command.
    /// </summary>
    [Description("File|New|Compiled Executable Project menu command.")]
    FileNewCompiledExecutableProject      = 106,

    /// <summary>
    /// File|New|Compiled Library Project menu command.
    /// </summary>
    [Description("File|New|Compiled Library Project menu command.")]
    FileNewCompiledLibraryProject         = 95,

    /// <summary>
    /// File|Open menu command.
    /// </summary>
    [Description("File|Open menu command.")]
    FileOpen                              = 1,

    /// <summary>
    /// File|Import menu command.
    /// </summary>
    [Description("File|Import menu command.")]
    FileImport                            = 98,

    /// <summary>
    /// File|Close menu command.
    /// </summary>
    [Description("File|Close menu command.")]
    FileClose                             = 33,

    /// <summary>
    /// File|Save menu command.
    /// </summary>
    [Description("File|Save menu command.")]
    FileSave                              = 2,

    /// <summary>
    /// File|Save All menu command.
    /// </summary>
    [Description("File|Save All menu command.")]
    FileSaveAll                           = 34,

    /// <summary>
    /// File|Save As menu command.
    /// </summary>
    [Description("File|Save As menu command.")]
    FileSaveAs                            = 3,

    /// <summary>
    /// File|Print menu command.
    /// </summary>
    [Description("File|Print menu command.")]
    FilePrint                             = 4,

    /// <summary>
    /// File|Print Setup menu command.
    /// </summary>
    [Description("File|Print Setup menu command.")]
    FilePrintSetup                        = 5,

    /// <summary>
    /// File|Exit menu command.
    /// </summary>
    [Description("File|Exit menu command.")]
    FileExit                              = 89,

    /// <summary>
    /// File|1 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|1 &lt;MRU&gt; menu command.")]
    FileMRU1                              = 77,

    /// <summary>
    /// File|2 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|2 &lt;MRU&gt; menu command.")]
    FileMRU2                              = 78,

    /// <summary>
    /// File|3 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|3 &lt;MRU&gt; menu command.")]
    FileMRU3                              = 79,

    /// <summary>
    /// File|4 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|4 &lt;MRU&gt; menu command.")]
    FileMRU4                              = 80,

    /// <summary>
    /// File|5 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|5 &lt;MRU&gt; menu command.")]
    FileMRU5                              = 81,

    /// <summary>
    /// File|6 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|6 &lt;MRU&gt; menu command.")]
    FileMRU6                              = 82,

    /// <summary>
    /// File|7 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|7 &lt;MRU&gt; menu command.")]
    FileMRU7                              = 83,

    /// <summary>
    /// File|8 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|8 &lt;MRU&gt; menu command.")]
    FileMRU8                              = 84,

    /// <summary>
    /// File|9 &lt;MRU&gt; menu command.
    /// </summary>
    [Description("File|9 &lt;MRU&gt; menu command.")]
    FileMRU9                              = 85,

    /// <summary>
    /// Edit|Undo menu command.
    /// </summary>
    [Description("Edit|Undo menu command.")]
    EditUndo                              = 22,

    /// <summary>
    /// Edit|Redo menu command.
    /// </summary>
    [Description("Edit|Redo menu command.")]
    EditRedo                              = 63,

    /// <summary>
    /// Edit|Cut menu command.
    /// </summary>
    [Description("Edit|Cut menu command.")]
    EditCut                               = 23,

    /// <summary>
    /// Edit|Copy menu command.
    /// </summary>
    [Description("Edit|Copy menu command.")]
    EditCopy                              = 24,

    /// <summary>
    /// Edit|Paste menu command.
    /// </summary>
    [Description("Edit|Paste menu command.")]
    EditPaste                             = 25,

    /// <summary>
    /// Edit|Delete menu command.
    /// </summary>
    [Description("Edit|Delete menu command.")]
    EditDelete                            = 30,

    /// <summary>
    /// Edit|Select All menu command.
    /// </summary>
    [Description("Edit|Select All menu command.")]
    EditSelectAll                         = 31,

    /// <summary>
    /// Edit|Indent menu command.
    /// </summary>
    [Description("Edit|Indent menu command.")]
    EditIndent                            = 51,

    /// <summary>
    /// Edit|Outdent menu command.
    /// </summary>
    [Description("Edit|Outdent menu command.")]
    EditOutdent                           = 52,

    /// <summary>
    /// Edit|Comment menu command.
    /// </summary>
    [Description("Edit|Comment menu command.")]
    EditComment                           = 107,

    /// <summary>
    /// Edit|Uncomment menu command.
    /// </summary>
    [Description("Edit|Uncomment menu command.")]
    EditUncomment                         = 108,

    /// <summary>
    /// Edit|Symbol|Definition menu command.
    /// </summary>
    [Description("Edit|Symbol|Definition menu command.")]
    EditSymbolDef                         = 109,

    /// <summary>
    /// Edit|Symbol|Previous menu command.
    /// </summary>
    [Description("Edit|Symbol|Previous menu command.")]
    EditSymbolPrev                        = 110,

    /// <summary>
    /// Edit|Symbol|Next menu command.
    /// </summary>
    [Description("Edit|Symbol|Next menu command.")]
    EditSymbolNext                        = 111,

    /// <summary>
    /// Edit|Symbol|All menu command.
    /// </summary>
    [Description("Edit|Symbol|All menu command.")]
    EditSymbolAll                         = 112,

    /// <summary>
    /// Edit|Tab As Spaces menu command.
    /// </summary>
    [Description("Edit|Tab As Spaces menu command.")]
    EditTabAsSpaces                       = 65,

    /// <summary>
    /// Edit|Find menu command.
    /// </summary>
    [Description("Edit|Find menu command.")]
    EditFind                              = 26,

    /// <summary>
    /// Edit|Replace menu command.
    /// </summary>
    [Description("Edit|Replace menu command.")]
    EditReplace                           = 27,

    /// <summary>
    /// Edit|Again menu command.
    /// </summary>
    [Description("Edit|Again menu command.")]
    EditAgain                             = 28,

    /// <summary>
    /// Edit|Go To menu command.
    /// </summary>
    [Description("Edit|Go To menu command.")]
    EditGoTo                              = 105,

    /// <summary>
    /// Edit|Complete Word menu command.
    /// </summary>
    [Description("Edit|Complete Word menu command.")]
    EditCompleteWord                      = 75,

    /// <summary>
    /// Edit|Parameter Info menu command.
    /// </summary>
    [Description("Edit|Parameter Info menu command.")]
    EditParameterInfo                     = 76,

    /// <summary>
    /// Edit|Reference menu command.
    /// </summary>
    [Description("Edit|Reference menu command.")]
    EditReferences                        = 64,

    /// <summary>
    /// Edit|User Dialog menu command.
    /// </summary>
    [Description("Edit|User Dialog menu command.")]
    EditUserDialog                        = 32,

    /// <summary>
    /// Edit|Properties menu command.
    /// </summary>
    [Description("Edit|Properties menu command.")]
    EditProperties                        = 50,

    /// <summary>
    /// View|Macro menu command.
    /// </summary>
    [Description("View|Macro menu command.")]
    ViewMacro                             = 54,

    /// <summary>
    /// View|Immediate menu command.
    /// </summary>
    [Description("View|Immediate menu command.")]
    ViewImmediate                         = 55,

    /// <summary>
    /// View|Watch menu command.
    /// </summary>
    [Description("View|Watch menu command.")]
    ViewWatch                             = 56,

    /// <summary>
    /// View|Stack menu command.
    /// </summary>
    [Description("View|Stack menu command.")]
    ViewStack                             = 57,

    /// <summary>
    /// View|Loaded menu command.
    /// </summary>
    [Description("View|Loaded menu command.")]
    ViewLoaded                            = 58,

    /// <summary>
    /// View|Toolbar menu command.
    /// </summary>
    [Description("View|Toolbar menu command.")]
    ViewToolbar                           = 59,

    /// <summary>
    /// View|Status Bar menu command.
    /// </summary>
    [Description("View|Status Bar menu command.")]
    ViewStatusBar                         = 60,

    /// <summary>
    /// Vied|Edit Buttons menu command.
    /// </summary>
    [Description("Vied|Edit Buttons menu command.")]
    ViewEditButtons                       = 61,

    /// <summary>
    /// View|Always Splitmenu command.
    /// </summary>
    [Description("View|Always Splitmenu command.")]
    ViewAlwaysSplit                       = 62,

    /// <summary>
    /// View|Font menu command.
    /// </summary>
    [Description("View|Font menu command.")]
    ViewFont                              = 29,

    /// <summary>
    /// View|LineNumbers menu command.
    /// </summary>
    [Description("View|LineNumbers menu command.")]
    ViewLineNumbers                       = 104,

    /// <summary>
    /// View|Outlining menu command.
    /// </summary>
    [Description("View|Outlining menu command.")]
    ViewOutlining                         = 100,

    /// <summary>
    /// View|Toggle Outlining menu command.
    /// </summary>
    [Description("View|Toggle Outlining menu command.")]
    ViewOutliningToggle                   = 101,

    /// <summary>
    /// View|Outlining Expand All menu command.
    /// </summary>
    [Description("View|Outlining Expand All menu command.")]
    ViewOutliningExpandAll                = 102,

    /// <summary>
    /// View|Outlining Collapse All menu command.
    /// </summary>
    [Description("View|Outlining Collapse All menu command.")]
    ViewOutliningCollapseAll              = 103,

    /// <summary>
    /// View|Tab Width|1 menu command.
    /// </summary>
    [Description("View|Tab Width|1 menu command.")]
    ViewTabWidth1                         = 66,

    /// <summary>
    /// View|Tab Width|2 menu command.
    /// </summary>
    [Description("View|Tab Width|2 menu command.")]
    ViewTabWidth2                         = 67,

    /// <summary>
    /// View|Tab Width|3 menu command.
    /// </summary>
    [Description("View|Tab Width|3 menu command.")]
    ViewTabWidth3                         = 68,

    /// <summary>
    /// View|Tab Width|4 menu command.
    /// </summary>
    [Description("View|Tab Width|4 menu command.")]
    ViewTabWidth4                         = 69,

    /// <summary>
    /// View|Tab Width|5 menu command.
    /// </summary>
    [Description("View|Tab Width|5 menu command.")]
    ViewTabWidth5                         = 70,

    /// <summary>
    /// View|Tab Width|6 menu command.
    /// </summary>
    [Description("View|Tab Width|6 menu command.")]
    ViewTabWidth6                         = 71,

    /// <summary>
    /// View|Tab Width|7 menu command.
    /// </summary>
    [Description("View|Tab Width|7 menu command.")]
    ViewTabWidth7                         = 72,

    /// <summary>
    /// View|Tab Width|8 menu command.
    /// </summary>
    [Description("View|Tab Width|8 menu command.")]
    ViewTabWidth8                         = 73,

    /// <summary>
    /// View|Proc|Neither menu command.
    /// </summary>
    [Description("View|Proc|Neither menu command.")]
    ViewProcNone                          = 113,

    /// <summary>
    /// View|Proc|Only menu command.
    /// </summary>
    [Description("View|Proc|Only menu command.")]
    ViewProcOnly                          = 114,

    /// <summary>
    /// View|Proc|Both menu command.
    /// </summary>
    [Description("View|Proc|Both menu command.")]
    ViewProcBoth                          = 115,

    /// <summary>
    /// Macro|Run menu command.
    /// </summary>
    [Description("Macro|Run menu command.")]
    MacroRun                              = 6,

    /// <summary>
    /// Macro|Pause menu command.
    /// </summary>
    [Description("Macro|Pause menu command.")]
    MacroPause                            = 7,

    /// <summary>
    /// Macro|End menu command.
    /// </summary>
    [Description("Macro|End menu command.")]
    MacroEnd                              = 8,

    /// <summary>
    /// Macro|Check Syntax menu command.
    /// </summary>
    [Description("Macro|Check Syntax menu command.")]
    MacroCheckSyntax                      = 99,

    /// <summary>
    /// Macro|Design Mode menu command.
    /// </summary>
    [Description("Macro|Design Mode menu command.")]
    MacroDesignMode                       = 74,

    /// <summary>
    /// Debug|Step Into menu command.
    /// </summary>
    [Description("Debug|Step Into menu command.")]
    DebugStepInto                         = 9,

    /// <summary>
    /// Debug|Step Over menu command.
    /// </summary>
    [Description("Debug|Step Over menu command.")]
    DebugStepOver                         = 10,

    /// <summary>
    /// Debug|Step Out menu command.
    /// </summary>
    [Description("Debug|Step Out menu command.")]
    DebugStepOut                          = 35,

    /// <summary>
    /// Debug|Step To menu command.
    /// </summary>
    [Description("Debug|Step To menu command.")]
    DebugStepTo                           = 11,

    /// <summary>
    /// Debug|Break menu command.
    /// </summary>
    [Description("Debug|Break menu command.")]
    DebugBreak                            = 12,

    /// <summary>
    /// Debug|Clear All Breaks menu command.
    /// </summary>
    [Description("Debug|Clear All Breaks menu command.")]
    DebugClearAllBreaks                   = 53,

    /// <summary>
    /// Debug|Quick Watch menu command.
    /// </summary>
    [Description("Debug|Quick Watch menu command.")]
    DebugQuickWatch                       = 13,

    /// <summary>
    /// Debug|Add Watch menu command.
    /// </summary>
    [Description("Debug|Add Watch menu command.")]
    DebugAddWatch                         = 14,

    /// <summary>
    /// Debug|Browse menu command.
    /// </summary>
    [Description("Debug|Browse menu command.")]
    DebugBrowse                           = 15,

    /// <summary>
    /// Debug|Set Next menu command.
    /// </summary>
    [Description("Debug|Set Next menu command.")]
    DebugSetNext                          = 16,

    /// <summary>
    /// Debug|Show Next menu command.
    /// </summary>
    [Description("Debug|Show Next menu command.")]
    DebugShowNext                         = 17,

    /// <summary>
    /// Sheet|Open Uses menu command.
    /// </summary>
    [Description("Sheet|Open Uses menu command.")]
    SheetOpenUses                         = 36,

    /// <summary>
    /// Sheet|Close All menu command.
    /// </summary>
    [Description("Sheet|Close All menu command.")]
    SheetCloseAll                         = 37,

    /// <summary>
    /// Sheet|Expand menu command.
    /// </summary>
    [Description("Sheet|Expand menu command.")]
    SheetExpand                           = 96,

    /// <summary>
    /// Sheet|Collapse menu command.
    /// </summary>
    [Description("Sheet|Collapse menu command.")]
    SheetCollapse                         = 97,

    /// <summary>
    /// Sheet|Next menu command.
    /// </summary>
    [Description("Sheet|Next menu command.")]
    SheetNext                             = 90,

    /// <summary>
    /// Sheet|Previous menu command.
    /// </summary>
    [Description("Sheet|Previous menu command.")]
    SheetPrevious                         = 91,

    /// <summary>
    /// Help|App menu command.
    /// </summary>
    [Description("Help|App menu command.")]
    HelpApp                               = 18,

    /// <summary>
    /// Help|Language menu command.
    /// </summary>
    [Description("Help|Language menu command.")]
    HelpLanguage                          = 19,

    /// <summary>
    /// Help|Browser menu command.
    /// </summary>
    [Description("Help|Browser menu command.")]
    HelpBrowser                           = 86,

    /// <summary>
    /// Help|References menu command.
    /// </summary>
    [Description("Help|References menu command.")]
    HelpReferences                        = 87,

    /// <summary>
    /// Help|User Dialog menu command.
    /// </summary>
    [Description("Help|User Dialog menu command.")]
    HelpUserDialog                        = 88,

    /// <summary>
    /// Help|Topic menu command.
    /// </summary>
    [Description("Help|Topic menu command.")]
    HelpTopic                             = 20,

    /// <summary>
    /// Help|About menu command.
    /// </summary>
    [Description("Help|About menu command.")]
    HelpAbout                             = 21,


    /// <summary>
    /// End macro to edit.
    /// </summary>
    [Description("End macro to edit.")]
    StopToEdit                             = 32753,

    /// <summary>
    /// Complete the '$Include statement
    /// </summary>
    [Description("Complete the '$Include statement")]
    CompleteInclude                        = 32754,

    /// <summary>
    /// Complete the ReferenceProject statement.
    /// </summary>
    [Description("Complete the ReferenceProject statement.")]
    CompleteReferenceProject               = 32755,

    /// <summary>
    /// Complete the LoadModule statement.
    /// </summary>
    [Description("Complete the LoadModule statement.")]
    CompleteLoadModule                     = 32756,

    /// <summary>
    /// Attaching to the remote.
    /// </summary>
    [Description("Attaching to the remote.")]
    Attaching                              = 32757,

    /// <summary>
    /// Procedure inserted by the proc drop down list.
    /// </summary>
    [Description("Procedure inserted by the proc drop down list.")]
    ProcInserted                           = 32758,

    /// <summary>
    /// Complete the '#Uses statement.
    /// </summary>
    [Description("Complete the '#Uses statement.")]
    CompeteUses                            = 32759,

    /// <summary>
    /// Show full popup menu (no mouse) command.
    /// </summary>
    [Description("Show full popup menu (no mouse) command.")]
    Menu                                   = 32760,
    
    /// <summary>
    /// Show the hover value.
    /// </summary>
    [Description("Show the hover value.")]
    ShowHoverValue                         = 32761,

    /// <summary>
    /// Show the splash screen.
    /// </summary>
    [Description("Show the splash screen.")]
    ShowSplashScreen                       = 32762,

    /// <summary>
    /// Show form containing the IDE.
    /// </summary>
    [Description("Show form containing the IDE.")]
    ShowForm                               = 32763,

    /// <summary>
    /// Popup menu at top left
    /// </summary>
    [Description("Popup menu at top left")]
    PopupNoMouse                           = 32764,

    /// <summary>
    /// Show the current error line.
    /// </summary>
    [Description("Show the current error line.")]
    ShowError                              = 32765,
    weCommandRunLoadErrors                 = ShowError,

    /// <summary>
    /// New module popup menu.
    /// </summary>
    [Description("New module popup menu.")]
    NewModulePopup                         = 32766,

    /// <summary>
    /// Popup menu at mouse.
    /// </summary>
    [Description("Popup menu at mouse.")]
    Popup                                  = 32767,

  }
}
