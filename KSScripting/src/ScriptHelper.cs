/*
 * Turns a user script file into a generated BASIC module (.bas) and records which of its variables
 * become result columns. BuildScripts reads a WWB.COM script line by line. It sends global,
 * Declare … Lib, Dim and Public lines to the declarations buffer, copies whole subs and functions
 * through AppendFunction, and wraps the remaining statements into MainScript. BuildVbNetScripts
 * copies a WWB.NET script verbatim and has MainScript call its Main. Both methods then call
 * AddKSFunctions and write the result to a new GUID-named file. GetColums reads the
 * GlobalVariables filled during the last build, and the static CreateScriptHandler writes the
 * shared handler module that calls MainScript.
 */
using System;
using System.Text;
using System.IO;
using GarbeTec;
using System.Collections.Generic;
using KSContracts;

namespace KSScripting
{
    /// <summary>
    /// Turns a user script file into one FendaLin module whose MainScript sub holds the script's
    /// top-level statements, and records its global variables as result columns.
    /// </summary>
    public class ScriptHelper
    {
        #region Properties

        /// <summary>
        /// Keys are variable names and values are type texts, both lowercased because
        /// FillGlobalVariable receives the lowercased line; the dictionary is recreated at the
        /// start of each build call.
        /// </summary>
        public Dictionary<string, string> GlobalVariables { get; set; }
        
        /// <summary>
        /// Set only by GetColums, so it stays null until that method runs.
        /// </summary>
        public string ColumnNames { get; set; }

        /// <summary>
        /// Static because the handler module is written once by CreateScriptHandler and shared by
        /// every helper instance.
        /// </summary>
        private static string _scriptHandlerPath;

        /// <summary>
        /// Null until CreateScriptHandler has run once in the process.
        /// </summary>
        public string ScriptHandlerPath
        {
            get
            {
                return _scriptHandlerPath;
            }
        }

        private string _scriptMainPath;

        /// <summary>
        /// Changes on every build call, because each build writes a new GUID-named file.
        /// </summary>
        public string ScriptMainPath
        {
            get
            {
                return _scriptMainPath;
            }
        }

        public string KSReturnStatus { get; set; }

        public string KSReturnMessage { get; set; }

        public string KSReturnComplete { get; set; }
        #endregion

        private IKSLogger _logger;
        /// <summary>
        /// Holds the final module text; once AddKSFunctions has merged the main buffer into it,
        /// this is the whole file that gets written.
        /// </summary>
        private StringBuilder _scriptBase;
        /// <summary>
        /// Holds the MainScript body and wrapper functions until AddKSFunctions appends it to
        /// _scriptBase.
        /// </summary>
        private StringBuilder _scriptMain;


        /// <summary>
        /// Splitting on these turns "global a, b as string" into ["a", "b", "string"]; the last
        /// piece is taken as the type.
        /// </summary>
        private string[] _separatingVariables = { "global ", "public ", " as ", "," };

        /// <summary>
        /// Lowercase because these names are compared with StartsWith against the lowercased line
        /// text.
        /// </summary>
        private string _statusCodeName = "ksreturnstatus";
        private string _statusCodeMessageName = "ksreturnmessage";
        /// <summary>
        /// The inserted call passes the message before the status, matching the (message,
        /// statuscode) parameter order of the generated wrapper.
        /// </summary>
        private string _statusCodeMethodName = "ksreturnstatuscode";

        private string _className;

        /// <summary>
        /// Every build method logs entry and exit through this logger, so it has to be set.
        /// </summary>
        public ScriptHelper(IKSLogger logger)
        {
            _logger = logger;
            _className = "ScriptHelper";
        }

        /// <summary>
        /// If fileName is null or empty, the module still gets the header, an empty MainScript and
        /// the wrappers; scriptFilePath is joined to the file name with no separator, so it must
        /// end with one.
        /// </summary>
        public void BuildScripts(string fileName, string scriptFilePath)
        {
            string methodName = "BuildScripts";
            _logger.EntryMessage(_className, methodName);

            // Reset so variables from an earlier build on the same instance are not carried over.
            GlobalVariables = new Dictionary<string, string>();

            _scriptBase = new StringBuilder();
            _scriptMain = new StringBuilder();
            // Declarations and whole subs or functions go to _scriptBase; loose statements are
            // wrapped into MainScript in _scriptMain, and AddKSFunctions appends _scriptMain after
            // the declarations.
            _scriptBase.AppendLine("'#Language \"WWB.COM\"");
            // The wrappers added by AddKSFunctions call the context object through this
            // module-level variable, which MainScript assigns.
            _scriptBase.AppendLine("Public myscriptcontext as Variant");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Sub MainScript (scripting)");
            _scriptMain.AppendLine("    myscriptcontext = scripting");

            if (!string.IsNullOrEmpty(fileName))
            {
                using (StreamReader stream = File.OpenText(fileName))
                {

                    string currentLine;
                    while ((currentLine = stream.ReadLine()) != null)
                    {
                        if (currentLine != string.Empty)
                        {
                            // All matching uses the trimmed lowercase copy, but the original line
                            // is what gets written, so the script's casing and indentation are
                            // kept.
                            string editedText = currentLine.Trim().ToLower();
                            if (editedText.StartsWith("global"))
                            {
                                _scriptBase.AppendLine(currentLine);
                                // Passing the lowercased text is why every GlobalVariables key is
                                // lowercase.
                                FillGlobalVariable(editedText);
                            }
                            else if (editedText.StartsWith("declare") && editedText.Contains(" lib "))
                            {
                                _scriptBase.AppendLine(currentLine);
                                // A trailing " _" continues the Declare onto the next line, but
                                // only one continuation line is copied.
                                if (editedText.Contains(" _"))
                                {
                                    // If the file ends here, ReadLine returns null and
                                    // AppendLine(null) writes only a line break.
                                    currentLine = stream.ReadLine();
                                    _scriptBase.AppendLine(currentLine);
                                }
                            }
                            else if (!editedText.StartsWith("global ") && !editedText.StartsWith("sub ") &&
                                !editedText.StartsWith("function ") && !editedText.StartsWith("dim ") &&
                                !editedText.StartsWith("private sub ") && !editedText.StartsWith("private function ") &&
                                !editedText.StartsWith("public ") && !editedText.StartsWith("declare ") &&
                                !editedText.StartsWith("'"))
                            {
                                // A bare End and End Sub/Function lines are dropped, because End
                                // Sub/Function lines from the source would close the generated
                                // MainScript early.
                                if (editedText.StartsWith("end"))
                                {
                                    // For example, "End If" and "End Select" are kept inside
                                    // MainScript, while "End", "End Sub" and "End Function" are
                                    // dropped.
                                    if (editedText != "end" && !editedText.StartsWith("end sub") && !editedText.StartsWith("end function"))
                                    {
                                        _scriptMain.AppendLine("   " + currentLine);
                                    }
                                }
                                else
                                {
                                    // Loose statements are indented three spaces inside the
                                    // MainScript body.
                                    _scriptMain.AppendLine("   " + currentLine);

                                    // The whole main text so far is searched on every line, with
                                    // spaces removed, so "KSReturnStatus = 1" matches; the work
                                    // grows with the script length.
                                    bool isStatusMessageExist = _scriptMain.ToString().Trim().Replace(" ", "")
                                        .IndexOf(_statusCodeMessageName + "=", StringComparison.OrdinalIgnoreCase) >= 0;

                                    bool isStatusExist = _scriptMain.ToString().Trim().Replace(" ", "")
                                        .IndexOf(_statusCodeName + "=", StringComparison.OrdinalIgnoreCase) >= 0;

                                    // Once both the status and message variables have been
                                    // assigned, the line that completes the pair is followed by a
                                    // call to KSReturnStatusCode, which throws on a nonzero
                                    // status.
                                    if (editedText.StartsWith(_statusCodeName) & isStatusMessageExist
                                        || editedText.StartsWith(_statusCodeMessageName) & isStatusExist)
                                    {
                                        // Worked case: the line KSReturnMessage = "x" finds no
                                        // status yet, and the later line KSReturnStatus = 1 finds
                                        // the message, so the line
                                        // ksreturnstatuscode(ksreturnmessage, ksreturnstatus)
                                        // follows it; any later assignment to either variable adds
                                        // the call again.
                                        var functon = _statusCodeMethodName + "(" + _statusCodeMessageName + ", " + _statusCodeName + ")";
                                        _scriptMain.AppendLine("   " + functon);
                                    }
                                }
                            }
                            else if (editedText.StartsWith("function ") || editedText.StartsWith("sub ") ||
                                editedText.StartsWith("public function ") || editedText.StartsWith("public sub ") ||
                                editedText.StartsWith("private function ") || editedText.StartsWith("private sub "))
                            {
                                // AppendFunction reads from the same reader, so the outer loop
                                // continues on the line after the End Sub or End Function.
                                AppendFunction(stream, currentLine);
                            }
                            else if (editedText.StartsWith("dim ") || editedText.StartsWith("public "))
                            {
                                // Top-level Dim and Public lines become module-level declarations
                                // but are not passed to FillGlobalVariable, so they never become
                                // result columns.
                                _scriptBase.AppendLine(currentLine);
                            }
                        }
                    }
                }
            }

            // Must run after the read loop so that End Sub closes MainScript after the last loose
            // statement.
            AddKSFunctions();
            // The GUID keeps builds from overwriting each other's files; nothing in this class
            // deletes them.
            _scriptMainPath = scriptFilePath + "KSScriptMain" + Guid.NewGuid().ToString() + ".bas";
            using (StreamWriter outputFile = File.CreateText(_scriptMainPath))
            {
                outputFile.WriteLine(_scriptBase);
            }
            _logger.ExitMessage(_className, methodName);
            
        }

        /// <summary>
        /// VB.NET scripts are copied whole; the script must define its own Main, which MainScript
        /// calls.
        /// </summary>
        public void BuildVbNetScripts(string fileName, string scriptFilePath)
        {
            string methodName = "BuildVbNetScripts";
            _logger.EntryMessage(_className, methodName);

            // Reset so variables from an earlier build are not carried over.
            GlobalVariables = new Dictionary<string, string>();

            _scriptBase = new StringBuilder();
            _scriptMain = new StringBuilder();
            _scriptBase.AppendLine("'#Language \"WWB.NET\"");
            // This module uses Object for the context variable, where the COM build uses Variant.
            _scriptBase.AppendLine("Public myscriptcontext as Object");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Sub MainScript (scripting)");
            _scriptMain.AppendLine("    myscriptcontext = scripting");
            // MainScript calls a parameterless Main right after storing the context, so the user
            // script must define Main.
            _scriptMain.AppendLine("    Main");

            if (!string.IsNullOrEmpty(fileName))
            {
                using (StreamReader stream = File.OpenText(fileName))
                {

                    string currentLine;
                    while ((currentLine = stream.ReadLine()) != null)
                    {
                        if (currentLine != string.Empty)
                        {
                            string editedText = currentLine.Trim().ToLower();
                            // For example, "Public total As Integer" records the key "total" with
                            // the type "integer"; Public lines containing "sub " or "function "
                            // are copied but not recorded.
                            if (editedText.StartsWith("public") && !editedText.Contains("sub ") && !editedText.Contains("function "))
                            {
                                FillGlobalVariable(editedText);
                            }

                            // Unlike the COM build, every non-empty line is copied verbatim,
                            // comments included.
                            _scriptBase.AppendLine(currentLine);

                            bool isStatusMessageExist = _scriptBase.ToString().Trim().Replace(" ", "")
                                .IndexOf(_statusCodeMessageName + "=", StringComparison.OrdinalIgnoreCase) >= 0;

                            bool isStatusExist = _scriptBase.ToString().Trim().Replace(" ", "")
                                .IndexOf(_statusCodeName + "=", StringComparison.OrdinalIgnoreCase) >= 0;

                            if (editedText.StartsWith(_statusCodeName) & isStatusMessageExist
                                || editedText.StartsWith(_statusCodeMessageName) & isStatusExist)
                            {
                                var functon = _statusCodeMethodName + "(" + _statusCodeMessageName + ", " + _statusCodeName + ")";
                                // The call goes unindented right after the triggering line, so it
                                // runs wherever that line is, inside the user's own sub or
                                // function.
                                _scriptBase.AppendLine(functon);
                            }
                        }
                    }
                }
            }

            // In this mode, MainScript and the wrappers end up after all of the user's code.
            AddKSFunctions();
            _scriptMainPath = scriptFilePath + "KSScriptMain" + Guid.NewGuid().ToString() + ".bas";
            using (StreamWriter outputFile = File.CreateText(_scriptMainPath))
            {
                outputFile.WriteLine(_scriptBase);
            }
            _logger.ExitMessage(_className, methodName);

        }

        
        /// <summary>
        /// Closes MainScript and adds wrappers so script code can call the context methods by name;
        /// the BASIC names must match the Scriptable members of Scripting.
        /// </summary>
        private void AddKSFunctions()
        {
            // Closes the MainScript opened by the build method, so this must run exactly once per
            // build, after the script has been read.
            _scriptMain.AppendLine("End Sub");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSTrigger(value)");
            _scriptMain.AppendLine("    myscriptcontext.KSTrigger(value)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSGetEvent(value) As String");
            _scriptMain.AppendLine("    Return myscriptcontext.KSGetEvent(value)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSReturnStatusCode(message, statuscode)");
            _scriptMain.AppendLine("    Return myscriptcontext.KSReturnStatusCode(message, statuscode)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSGetPackage(value) As String");
            _scriptMain.AppendLine("    Return myscriptcontext.KSGetPackage(value)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSGetSQL(value) As String");
            _scriptMain.AppendLine("    Return myscriptcontext.KSGetSQL(value)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSGetData(value) As String");
            _scriptMain.AppendLine("    Return myscriptcontext.KSGetData(value)");
            _scriptMain.AppendLine("End Function");

            _scriptMain.AppendLine();
            _scriptMain.AppendLine("Function KSScheduleEvent(value) As String");
            _scriptMain.AppendLine("    Return myscriptcontext.KSScheduleEvent(value)");
            _scriptMain.AppendLine("End Function");

            // After this, _scriptBase holds the complete module and _scriptMain is not used again
            // until the next build.
            _scriptBase.Append(_scriptMain);
        }

        /// <summary>
        /// Drops reserved keyword names and builds ColumnNames as the remaining names, each
        /// followed by a \x01 separator.
        /// </summary>
        public Dictionary<string, string> GetColums()
        {
            // GlobalVariables is null until a build method runs, so a build has to come before
            // this call.
            StringBuilder sb = new StringBuilder();

            Dictionary<string, string> temp = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> vars in GlobalVariables)
            {
                if (!Constants.KSKeyWords.Contains(vars.Key))
                {
                    temp.Add(vars.Key, vars.Value);
                    sb.Append(vars.Key);
                    // For globals a and b, neither of them a keyword, ColumnNames becomes
                    // "a\x01b\x01", with a separator after the last name too.
                    sb.Append("\x01");
                }
            }

            ColumnNames = sb.ToString();

            // The returned copy leaves out keyword names, but GlobalVariables itself is not
            // changed.
            return temp;
        }

        /// <summary>
        /// Writes to a fixed file name under scriptPath, so every call overwrites the same handler
        /// file, and all instances see the updated static path.
        /// </summary>
        public static void CreateScriptHandler(string scriptPath)
        {
            StringBuilder scriptHandler = new StringBuilder();
            scriptHandler.AppendLine("'#Language \"WWB.NET\"");
            // TheScriptContext is resolved through the ScriptingLanguage object model registered
            // on the engine before this module is instanced.
            scriptHandler.AppendLine("Dim WithEvents ksscripting As Scripting = TheScriptContext");
            // Runs when Scripting raises Started, and hands the context object to the MainScript
            // sub defined in the generated main module.
            scriptHandler.AppendLine("Private Sub scripting_Started() Handles ksscripting.Started");
            scriptHandler.AppendLine("    MainScript(ksscripting)");
            // Runs only after MainScript returns, so if the script throws, for example through
            // KSReturnStatusCode with a nonzero code, this log line is skipped.
            scriptHandler.AppendLine("    ksscripting.LogMe(\"Startgin the script\")");
            scriptHandler.AppendLine("End Sub");

            // scriptPath is joined with no separator, so it must end with one.
            _scriptHandlerPath = scriptPath + "KSScriptHandler.bas";

            using (StreamWriter outputFile = File.CreateText(_scriptHandlerPath))
            {
                outputFile.WriteLine(scriptHandler);
            }
        }

        /// <summary>
        /// Copies a sub or function up to its first End Sub/End Function line, dropping comment
        /// lines; nested ends are not tracked.
        /// </summary>
        private void AppendFunction(StreamReader stream, string currentLine)
        {
            // The sub or function header line is copied exactly as written.
            _scriptBase.AppendLine(currentLine);
            string editedText = string.Empty;

            while ((currentLine = stream.ReadLine()) != null)
            {
                editedText = currentLine.Trim().ToLower();
                // Comment lines are left out, but the End check below still runs on them.
                if (!editedText.StartsWith("'"))
                {
                    _scriptBase.AppendLine(currentLine);
                } 

                // An inner "End If" does not stop the copy; the first End Sub or End Function line
                // does. If the file ends first, the loop stops with what it has copied so far.
                if (editedText.StartsWith("end function")
                    || editedText.StartsWith("end sub"))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Receives the lowercased line. For "global a, b as string", the split gives "a", " b" and
        /// "string", so the keys are "a" and "b" with the type "string".
        /// </summary>
        private void FillGlobalVariable(string currentLine)
        {
            string[] globalVariables = currentLine.Split(_separatingVariables, StringSplitOptions.RemoveEmptyEntries);
            // A line such as "global x" splits into a single piece and records nothing.
            if (globalVariables.Length > 1)
            {
                string globalType = globalVariables[globalVariables.Length - 1];
                for (int i = 0; i < (globalVariables.Length - 1); i++)
                {
                    string returnVar = globalVariables[i].Trim();
                    // Empty names and names listed in Constants.VBKeyWords are skipped.
                    if (!string.IsNullOrEmpty(returnVar)
                        && !Constants.VBKeyWords.Contains(returnVar))
                    {
                        // Dictionary.Add throws if the same variable is declared twice.
                        GlobalVariables.Add(globalVariables[i].Trim(), globalType.Trim());
                    }
                }
            }
        }
    }
}
