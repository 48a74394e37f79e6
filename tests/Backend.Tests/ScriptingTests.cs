/*
 * Tests how ScriptHelper turns a user script into the KSScriptMain module, how the handler module
 * is written, how ScriptingService picks a build by file extension and cleans up, and what the
 * script-facing Scripting members return. Each test instance gets its own temporary folder,
 * created in the constructor and removed with its contents in Dispose. Script writes a source file
 * there, and the helper writes its output beside it. Built files are compared line by line after
 * Lines trims trailing whitespace. The Scripting tests run without files, on a small in-memory
 * execution context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using GarbeTec.Exceptions;
using KSContracts;
using KSLogger;
using KSScripting;
using MitaVel;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// KSScripting's own rules: how ScriptHelper turns a user script into the module the Basic
    /// engine runs, and what the script-facing Scripting members do. No engine runs here (the
    /// FendaLin Basic engine is a stand-in that fails every run).
    /// </summary>
    public class ScriptingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the Guid keeps the folders apart; the trailing
        /// separator is needed because paths are built by plain concatenation, as in dir + name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ksscripting-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("Service");

        public ScriptingTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes the built modules along with the source scripts.
            Directory.Delete(dir, true);
        }

        private string Script(string name, params string[] lines)
        {
            string path = dir + name;
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string[] Lines(string path)
        {
            // Trailing spaces are trimmed, so the asserts compare content and leading indentation
            // only.
            return File.ReadAllLines(path).Select(l => l.TrimEnd()).ToArray();
        }

        [Fact]
        public void BuildScripts_KeepsDeclarationsAndSubs_WrapsLooseStatementsInMainScript()
        {
            var helper = new ScriptHelper(logger);
            // The source mixes comments, a global declaration list, a Sub and loose statements,
            // and it ends in a bare End.
            helper.BuildScripts(Script("s.bas",
                "' comment",
                "Global total, name As String",
                "Sub Helper()",
                "  ' inner comment",
                "  total = 1",
                "End Sub",
                "If total = 1 Then",
                "  ksreturnmessage = \"bad\"",
                "  KSReturnStatus = 2",
                "End If",
                "End"), dir);

            string[] lines = Lines(helper.ScriptMainPath);
            // The output name begins with KSScriptMain inside the folder passed as the second
            // argument; the rest of the name is not fixed, hence StartsWith.
            Assert.StartsWith(dir + "KSScriptMain", helper.ScriptMainPath);
            // The expected layout is two header lines, then the declarations and Subs as written
            // with comment lines removed, then a blank line, then MainScript. MainScript stores
            // its argument in myscriptcontext and holds the loose statements, each indented three
            // spaces further.
            Assert.Equal(new[] { "'#Language \"WWB.COM\"", "Public myscriptcontext as Variant", "Global total, name As String",
                "Sub Helper()", "  total = 1", "End Sub", "", "Sub MainScript (scripting)", "    myscriptcontext = scripting",
                "   If total = 1 Then", "     ksreturnmessage = \"bad\"", "     KSReturnStatus = 2",
                // Both status variables set: the status call follows; a bare End is dropped.
                "   ksreturnstatuscode(ksreturnmessage, ksreturnstatus)", "   End If", "End Sub" },
                lines.Take(15).ToArray());
            // Wrappers for the Scripting members follow.
            Assert.Contains("Function KSGetData(value) As String", lines);
            // The wrappers forward to the object stored in myscriptcontext by MainScript.
            Assert.Contains("    Return myscriptcontext.KSScheduleEvent(value)", lines);

            // A declaration list shares one type, so both names get the As type in lowercase.
            Assert.Equal(new Dictionary<string, string> { { "total", "string" }, { "name", "string" } }, helper.GlobalVariables);
        }

        [Fact]
        public void BuildScripts_KeepsDimsPrivateSubsAndBlockEnds()
        {
            var helper = new ScriptHelper(logger);
            helper.BuildScripts(Script("s.bas",
                "Dim count As Integer",
                "Private Sub Helper()",
                "  count = 1",
                "End Sub",
                "Select Case count",
                "  Case 1",
                "    count = 2",
                "End Select"), dir);

            // End Select stays inside MainScript, unlike the bare End in the previous test, while
            // Dim and Private Sub lines stay at module level.
            Assert.Equal(new[] { "'#Language \"WWB.COM\"", "Public myscriptcontext as Variant", "Dim count As Integer",
                "Private Sub Helper()", "  count = 1", "End Sub", "", "Sub MainScript (scripting)", "    myscriptcontext = scripting",
                "   Select Case count", "     Case 1", "       count = 2", "   End Select", "End Sub" },
                Lines(helper.ScriptMainPath).Take(14).ToArray());
        }

        [Fact]
        public void GetColums_DropsTheStatusVariables()
        {
            var helper = new ScriptHelper(logger);
            // The second line adds no entry to GlobalVariables, as the key list below shows.
            helper.BuildScripts(Script("s.bas", "Global ksreturnstatus, amount As Integer", "global const as long"), dir);

            Assert.Equal(new[] { "ksreturnstatus", "amount" }, helper.GlobalVariables.Keys.ToArray());
            // GetColums keeps the declaration order but leaves out ksreturnstatus.
            Assert.Equal(new[] { "amount" }, helper.GetColums().Keys.ToArray());
            // ColumnNames joins the remaining names, each followed by the \x01 character.
            Assert.Equal("amount\x01", helper.ColumnNames);
        }

        [Fact]
        public void VbNetScripts_AreCopiedWhole_AndMainScriptCallsMain()
        {
            var helper = new ScriptHelper(logger);
            helper.BuildVbNetScripts(Script("s.vb",
                "Public count As Integer",
                "Sub Main()",
                "KSReturnStatus = 1",
                "KSReturnMessage = \"x\"",
                "End Sub"), dir);

            string[] lines = Lines(helper.ScriptMainPath);
            // VB.NET sources are copied without being reshaped. The status call follows the second
            // of the two status assignments, and MainScript only calls Main. The context variable
            // is declared As Object here rather than Variant.
            Assert.Equal(new[] { "'#Language \"WWB.NET\"", "Public myscriptcontext as Object", "Public count As Integer",
                "Sub Main()", "KSReturnStatus = 1", "KSReturnMessage = \"x\"", "ksreturnstatuscode(ksreturnmessage, ksreturnstatus)",
                "End Sub", "", "Sub MainScript (scripting)", "    myscriptcontext = scripting", "    Main", "End Sub" },
                lines.Take(13).ToArray());
            // Types are still collected from Public declarations, lowercased.
            Assert.Equal("integer", helper.GlobalVariables["count"]);
        }

        [Fact]
        public void ScriptHandler_HooksStartedToMainScript()
        {
            // CreateScriptHandler is static and writes KSScriptHandler.bas into the given folder.
            ScriptHelper.CreateScriptHandler(dir);

            // A freshly built helper reports that path, so the path is not held per instance.
            Assert.Equal(dir + "KSScriptHandler.bas", new ScriptHelper(logger).ScriptHandlerPath);
            string[] lines = Lines(dir + "KSScriptHandler.bas");
            Assert.Contains("Dim WithEvents ksscripting As Scripting = TheScriptContext", lines);
            Assert.Contains("    MainScript(ksscripting)", lines);
        }

        [Fact]
        public void ScriptingService_BuildsByExtension_AndFailsTheRunWhenTheEngineFails()
        {
            // Constructing the service registers it as ScriptingLanguage.Host.
            var service = new ScriptingService(logger, null);
            Assert.Same(service, ScriptingLanguage.Host);

            // The extension is matched ignoring case and the trailing space, so "s.VB " takes the
            // VB.NET build, as the WWB.NET header line shows.
            service.LoadScript(Script("s.VB ", "Sub Main()", "End Sub"), dir);
            string built = Directory.GetFiles(dir, "KSScriptMain*.bas").Single();
            Assert.Equal("'#Language \"WWB.NET\"", File.ReadLines(built).First());

            ScriptHelper.CreateScriptHandler(dir);
            // The engine can't instance the handler module: its error is thrown, not swallowed.
            Exception ex = Assert.ThrowsAny<Exception>(() => service.LoadModule("results"));
            // The error message names the handler module that failed to load.
            Assert.Contains("KSScriptHandler.bas", ex.Message);

            service.RemoveTempFiles();
            // RemoveTempFiles deletes the built KSScriptMain module.
            Assert.False(File.Exists(built));
        }

        /// <summary>
        /// A minimal execution context: only the token [known] translates, to "value" plus the
        /// index, and any other token gives null.
        /// </summary>
        private class Context : IEventExecutionContext
        {
            public DataSet ResponseDataset { get; set; } = new DataSet();
            public List<string> SQLQueries { get; set; }
            public int ResultDataSetEndIndex { get; set; }

            public string TranslateColumnToken(string columnToken, int index, bool isHTMLformat = false)
            {
                return columnToken == "[known]" ? "value" + index : null;
            }
        }

        private static Scripting NewScripting()
        {
            // The expected value3 below matches ResultDataSetEndIndex 3, and ContextTableName
            // names the table that KSTrigger writes to.
            return new Scripting
            {
                ExecutionContext = new Context { SQLQueries = new List<string> { "q1", "q2" }, ResultDataSetEndIndex = 3 },
                EventDefinition = new EventDefinition(),
                GlobalVariables = new Dictionary<string, string>(),
                ContextTableName = "results"
            };
        }

        [Fact]
        public void KSTrigger_WithUniqueValue_AddsTheUniqueColumnAndKeysTheEventOnIt()
        {
            Scripting scripting = NewScripting();

            // The value is trimmed before it is stored, so " 42 " becomes "42", and each call adds
            // one row.
            scripting.KSTrigger(" 42 ");
            scripting.KSTrigger("43");

            DataTable table = scripting.ExecutionContext.ResponseDataset.Tables["results"];
            Assert.Equal(new[] { "42", "43" }, table.Rows.Cast<DataRow>().Select(r => (string)r["ksuniquecolumn"]).ToArray());
            // KSTrigger also sets UniqueColumn and UniqueType on the event definition.
            Assert.Equal("ksuniquecolumn", scripting.EventDefinition.UniqueColumn);
            Assert.Equal(6, scripting.EventDefinition.UniqueType);
        }

        [Fact]
        public void ScriptFunctions_ReturnTheirDocumentedFallbacks()
        {
            Scripting scripting = NewScripting();
            scripting.EventDefinition.Lookup = "LK";

            // Indexes 0 and 2 return the two queries, and index 3 is past them, so it yields an
            // empty string.
            Assert.Equal("q1", scripting.KSGetSQL(0));
            Assert.Equal("q2", scripting.KSGetSQL(2));
            Assert.Equal("", scripting.KSGetSQL(3));
            // KSGetEvent trims the name and ignores its case; an unknown name comes back trimmed
            // and lowercased.
            Assert.Equal("LK", scripting.KSGetEvent(" Lookup "));
            Assert.Equal("other", scripting.KSGetEvent(" OTHER "));
            // With no package data, the result is empty.
            Assert.Equal("", scripting.KSGetPackage("email subject"));
            Assert.Equal("value3", scripting.KSGetData("[known]"));
            // When the context returns null, KSGetData returns the token unchanged.
            Assert.Equal("[unknown]", scripting.KSGetData("[unknown]"));

            // Status 0 returns normally, while a nonzero code, here 7, throws StatusCodeException
            // carrying that code.
            scripting.KSReturnStatusCode("fine", 0);
            StatusCodeException ex = Assert.Throws<StatusCodeException>(() => scripting.KSReturnStatusCode("failed", 7));
            Assert.Equal(7, ex.StatusCode);
        }
    }
}
