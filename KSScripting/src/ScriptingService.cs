/*
 * Runs one script through the FendaLin.Basic engine and enforces a time limit on it. The
 * constructor registers the instance as the static host, so ScriptingLanguage and Scripting.LogMe
 * reach this object. Callers then set the DAO, definition and package properties, call LoadScript
 * to build the script files through ScriptHelper, and call LoadModule to run them. LoadModule
 * creates a new Scripting context, wires the engine events, loads the main and handler modules,
 * fills the context and calls Start. The Begin, DoEvents and Pause_ handlers share _timedout,
 * _timelimit and basicNoUIObjResult with LoadModule, which checks them after Start returns and
 * throws a timeout or script error.
 */
using System;
using System.Text;
using System.IO;
using KSContracts;
using KSContracts.KSDAO;
using FendaLin.Basic;
using System.Configuration;

namespace KSScripting
{
    public class ScriptingService : IHost
    {
        private IKSLogger _logger;
        private string _className;
        /// <summary>
        /// Set by DoEvents once the deadline passes and cleared by Begin.
        /// </summary>
        private bool _timedout;
        private DateTime _timelimit;
        private ScriptHelper _helper;
        private IEventExecutionContext _execContext;
        private const string SECRET_GUID = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Engine recorded by DoEvents on timeout or by Pause_; LoadModule checks it after Start to
        /// decide what to throw.
        /// </summary>
        private BasicNoUIObj basicNoUIObjResult;

        /// <summary>
        /// Holds a new Scripting while LoadModule runs and is cleared after a normal finish;
        /// ScriptingLanguage.TheScriptContext reads it through the host.
        /// </summary>
        public Scripting TheScriptContext { get; private set; }

        public MitaVel.EventDefinition EventDefinition { get; set; }

        public MitaVel.Package Package { get; set; }

        public IKSEventDAO KSEventDao { get; set; }

        public IUtilityDAO UtilityDao { get; set; }

        public ISchedulerDAO ScheduleDao { get; set; }

        public ScriptingService(IKSLogger logger, IEventExecutionContext execContext)
        {
            _logger = logger;
            _execContext = execContext;
            _className = "ScriptingService";
            _helper = new ScriptHelper(logger);
            // Static registration: the most recently constructed service becomes the host that
            // scripts see.
            ScriptingLanguage.SetHost(this);
        }

        public void Log(string text)
        {
            string methodName = "Log";
            _logger.Info(_className, methodName, text);
        }

        public void LoadScript(string fileName, string scriptFilePath)
        {
            // The extension is trimmed and lowercased before comparison, so "Rule.VB " goes to the
            // VB.NET builder and any other extension goes to BuildScripts.
            if (Path.GetExtension(fileName.Trim()).ToLower() == ".vb")
            {
                _helper.BuildVbNetScripts(fileName, scriptFilePath);
                return;
            }

            _helper.BuildScripts(fileName, scriptFilePath);
        }

        public void LoadModule(string contextTableName)
        {
            // Must exist before the calls below, because ScriptingLanguage.TheScriptContext
            // resolves to this property through the host.
            TheScriptContext = new Scripting();

            using (BasicNoUIObj basicNoUIObj = new BasicNoUIObj())
            {
                // Begin sets the deadline, DoEvents enforces it, ErrorAlert logs errors and Pause_
                // stops the run.
                basicNoUIObj.Begin += basicNoUIObj_Begin;
                basicNoUIObj.DoEvents += basicNoUIObj_DoEvents;
                basicNoUIObj.ErrorAlert += basicNoUIObj_ErrorAlert;
                basicNoUIObj.Pause_ += basicNoUIObj_Pause_;
                basicNoUIObj.Secret = new Guid(SECRET_GUID);
                basicNoUIObj.Initialize();

                // Exposes the static ScriptingLanguage class to scripts as their object model.
                basicNoUIObj.AddScriptableObjectModel(typeof(ScriptingLanguage));

                // A failed load, like a null handler module below, throws the engine's own error
                // exception.
                if (!basicNoUIObj.LoadModule(_helper.ScriptMainPath))
                {
                    throw basicNoUIObj.Error.Exception;
                }

                using (Module module = basicNoUIObj.ModuleInstance(_helper.ScriptHandlerPath, false))
                {
                    if (module == null)
                    {
                        throw basicNoUIObj.Error.Exception;
                    }

                    // The context is filled from this service's properties, so they must be set
                    // before LoadModule is called.
                    ScriptingLanguage.TheScriptContext.WWModule = module;
                    ScriptingLanguage.TheScriptContext.BasicObject = basicNoUIObj;
                    ScriptingLanguage.TheScriptContext.ExecutionContext = _execContext;
                    ScriptingLanguage.TheScriptContext.KSEventDao = KSEventDao;
                    ScriptingLanguage.TheScriptContext.UtilityDao = UtilityDao;
                    ScriptingLanguage.TheScriptContext.ScheduleDao = ScheduleDao;
                    ScriptingLanguage.TheScriptContext.EventDefinition = this.EventDefinition;
                    ScriptingLanguage.TheScriptContext.Package = this.Package;
                    ScriptingLanguage.TheScriptContext.ContextTableName = contextTableName;
                    ScriptingLanguage.TheScriptContext.GlobalVariables = _helper.GlobalVariables;

                    // Script code runs inside this call; when it returns, the handlers may have
                    // recorded an engine result.
                    ScriptingLanguage.TheScriptContext.Start(this.ToString());

                    // No recorded result means a normal finish. With a result but no error, only a
                    // timeout throws, because a plain pause was already logged. With an error, its
                    // inner exception is rethrown if present; otherwise a formatted message is
                    // thrown.
                    if (basicNoUIObjResult != null)
                    {
                        if (basicNoUIObjResult.Error == null)
                        {
                            if (_timedout)
                            {
                                throw new Exception(FormatTimeoutError(basicNoUIObjResult, _timedout));
                            }
                        }
                        else
                        {
                            if (basicNoUIObjResult.Error.InnerException != null)
                            {
                                throw basicNoUIObjResult.Error.InnerException;
                            }

                            throw new Exception(FormatError(basicNoUIObjResult.Error));
                        }
                    }
                }

            }
            // Reached only when nothing above threw.
            TheScriptContext = null;
            return;
        }

        public void RemoveTempFiles()
        {
            File.Delete(_helper.ScriptMainPath);
        }

        #region event handlers

        private void basicNoUIObj_Begin(object sender, EventArgs e)
        {
            _timedout = false;
            // For example, a timeout of 5 puts the deadline five seconds after Begin fires.
            _timelimit = DateTime.Now + new TimeSpan(0, 0, GetTimeout());
        }

        #endregion

        /// <summary>
        /// Used when the config value is missing, unparsable or outside 1 to 59.
        /// </summary>
        private const int DEFAULT_TIMEOUT_SECONDS = 1;

        private void basicNoUIObj_DoEvents(object sender, EventArgs e)
        {
            // Each callback compares the clock to the deadline; once it has passed, clearing Run
            // stops the script and the engine is saved for LoadModule.
            if (DateTime.Now >= _timelimit)
            {
                _timedout = true;

                BasicNoUIObj basicNoUIObj = sender as BasicNoUIObj;
                basicNoUIObj.Run = false;
                basicNoUIObjResult = basicNoUIObj;
            }
        }

        private void basicNoUIObj_ErrorAlert(object sender, EventArgs e)
        {
            BasicNoUIObj basicNoUIObj = sender as BasicNoUIObj;
            LogError(basicNoUIObj.Error);
        }

        /// <summary>
        /// Logs the current caller only when no error is set, then stops the run and records the
        /// engine; LoadModule treats this as a timeout only if _timedout is set.
        /// </summary>
        private void basicNoUIObj_Pause_(object sender, EventArgs e)
        {
            BasicNoUIObj basicNoUIObj = sender as BasicNoUIObj;
            if (basicNoUIObj.Error == null)
            {
                _logger.Info(_className, "basicNoUIObj_Pause_", FormatTimeoutError(basicNoUIObj, _timedout));
            }

            basicNoUIObj.Run = false;
            basicNoUIObjResult = basicNoUIObj;
        }

        private void LogError(FendaLin.Basic.Error error)
        {
            LogError(FormatError(error));
        }

        private void LogError(string text)
        {
            // Puts a timestamp line before the text and logs both at Error level.
            StringBuilder result = new StringBuilder();
            result.AppendLine(DateTime.Now.ToString());
            result.AppendLine(text);

            _logger.Error(_className, "LogError", result.ToString());
        }

        public static string FormatError(FendaLin.Basic.Error error)
        {
            StringBuilder result = new StringBuilder();
            if (error != null)
            {
                result.AppendLine(error.File);
                if (File.Exists(error.File))
                {
                    string line = File.ReadAllLines(error.File)[error.Line - 1];
                    if (error.Offset >= 0)
                    {
                        line = line.Insert(error.Offset, "<here>");
                    }

                    line = string.Format("{0:00}:{1}", error.Line, line);
                    result.AppendLine(line);
                }

                result.AppendLine(error.Text);
                result.AppendLine("");
            }

            return result.ToString();
        }

        public static string FormatTimeoutError(BasicNoUIObj basicNoUIObj, bool timedout)
        {
            StringBuilder result = new StringBuilder();
            // Reads the first caller from the engine's stack query to show where the script
            // stopped.
            result.AppendLine((string)basicNoUIObj.Query("GetStack")["Caller[0]"]);
            result.AppendLine(timedout ? "time exceeded" : "paused, terminating script.");
            result.AppendLine("");
            return result.ToString();
        }

        /// <summary>
        /// Reads FendaLinTimeoutSeconds from app settings and accepts values from 1 to 59: "30"
        /// gives 30, while "0", "60" or "abc" fall back to 1; the chosen value is logged at Debug
        /// level.
        /// </summary>
        public int GetTimeout()
        {
            int result = DEFAULT_TIMEOUT_SECONDS;
            int configResult;
            if ((int.TryParse(ConfigurationManager.AppSettings["FendaLinTimeoutSeconds"], out configResult)) && (configResult > 0) && (configResult < 60))
            {
                result = configResult;
            }

            _logger.Debug(_className, "GetTimeout", string.Format("Using script timeout of {0} seconds.", result));

            return result;
        }
    }
}
