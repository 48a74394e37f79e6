/*
 * Acts as the context object a running script works with: the host fills its properties and calls
 * Start to raise Started, and the script then calls the Scriptable methods. Those methods read
 * event, package, query and result data from the injected definition and execution context,
 * schedule other events through the DAOs, and build a response table. KSTrigger creates
 * ExecutionContext.ResponseDataset when it holds no tables and appends one row per call, with one
 * column per global variable whose value the script engine evaluates. Lookups swallow exceptions
 * and return an empty string or their input, while KSReturnStatusCode throws on purpose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using KSContracts;

namespace KSScripting
{
    [Scriptable]
    public class Scripting
    {

        #region properties

        public FendaLin.Basic.Module WWModule { get; set; }

        /// <summary>
        /// Engine that FillDataTable uses to evaluate each global variable name; LoadModule assigns
        /// it inside a using block that disposes it afterwards.
        /// </summary>
        public FendaLin.Basic.BasicNoUIObj BasicObject { get; set; }

        public IEventExecutionContext ExecutionContext { get; set; }

        public MitaVel.EventDefinition EventDefinition { get; set; }

        public MitaVel.Package Package { get; set; }

        public KSContracts.KSDAO.IKSEventDAO KSEventDao { get; set; }

        public KSContracts.KSDAO.IUtilityDAO UtilityDao { get; set; }

        public KSContracts.KSDAO.ISchedulerDAO ScheduleDao { get; set; }

        /// <summary>
        /// Name given to the response table that CreateNewDataTable builds.
        /// </summary>
        public string ContextTableName { get; set; }

        /// <summary>
        /// Keys become response columns and are evaluated as expressions for each row.
        /// </summary>
        public Dictionary<string, string> GlobalVariables { get; set; }

        #endregion

        /// <summary>
        /// Raised by Start with no arguments; nothing happens if no handler is attached.
        /// </summary>
        [Scriptable]
        public event Action Started;

        /// <summary>
        /// The getter is private, so callers can set this but not read it; Start assigns it.
        /// </summary>
        [Scriptable]
        public string FiredBy { private get; set; }

        [Scriptable]
        public string FilledInBy { private get; set; }

        [Scriptable]
        public string Data { private get; set; }

        /// <summary>
        /// Characters trimmed by RemoveAdditionalCharacters; the one at index 2, '#', is the only
        /// one also removed from the front.
        /// </summary>
        private char[] _chatactersToremove = new char[] { '%', '&', '#' };
        /// <summary>
        /// CreateNewDataTable copies the key into EventDefinition.UniqueType when a unique column
        /// is added.
        /// </summary>
        private KeyValuePair<int, string> _uniqueTableType = new KeyValuePair<int, string>(6, "triggerBig");
        /// <summary>
        /// Set by LogMe to the time of the latest log call.
        /// </summary>
        private DateTime Datetime { get; set; }
        /// <summary>
        /// Column that holds the value passed to KSTrigger; the name is also written to
        /// EventDefinition.UniqueColumn.
        /// </summary>
        private const string UNIQUE_COLUMN_NAME = "ksuniquecolumn";

        #region "Access Functions"

        [Scriptable]
        public void LogMe(string passed)
        {
            // Records the call time, then forwards the text through the static host, which
            // ScriptingService sends to its logger at Info level.
            Datetime = DateTime.Now;
            ScriptingLanguage.Host.Log(passed);
        }

        [Scriptable]
        public void KSTrigger(string uniqueColumnValue)
        {
            // The table is built only while the response dataset has no tables, so the first call
            // fixes the column layout; if that call passed no unique value, later unique values
            // have no column to go into.
            if (ExecutionContext.ResponseDataset.Tables.Count == 0)
            {
                CreateNewDataTable(uniqueColumnValue);
            }

            // Each call appends exactly one row to table 0.
            FillDataTable(uniqueColumnValue);
        }

        [Scriptable]
        public string KSGetEvent(string field)
        {
            try
            {
                if (string.IsNullOrEmpty(field))
                {
                    return string.Empty;
                }

                // Trimming and lowercasing make the match case-insensitive, e.g. " ID " becomes
                // "id".
                field = field.Trim().ToLower();

                switch(field)
                {
                    case "lookup":
                        return EventDefinition.Lookup;
                    case "application":
                        return EventDefinition.Application.Text;
                    case "description":
                        return EventDefinition.Text;
                    case "id":
                        return EventDefinition.Id.ToString();
                    case "dns":
                        return EventDefinition.Application.Connection.Dsn;
                    case "username":
                        // Credential fields are decrypted with the AES helper; a decryption
                        // failure falls into the catch and yields an empty string.
                        return GarbeTec.AESCryption.DecryptStringAES(EventDefinition.Application.Connection.Username);
                    case "password":
                        return GarbeTec.AESCryption.DecryptStringAES(EventDefinition.Application.Connection.Password);
                    case "apiname":
                        return EventDefinition.Application.Connection.Apiname;
                    case "apiusername":
                        return GarbeTec.AESCryption.DecryptStringAES(EventDefinition.Application.Connection.ApiUsername);
                    case "apipassword":
                        return GarbeTec.AESCryption.DecryptStringAES(EventDefinition.Application.Connection.ApiPassword);
                    default:
                        // Unknown names echo the normalized field, so " Foo " returns "foo", not
                        // an empty string.
                        return field;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        [Scriptable]
        public void KSReturnStatusCode(string message, long statusCode)
        {
            // Zero returns normally; any other code, including a negative one, throws
            // StatusCodeException carrying the message and code to whoever invoked this method.
            if(statusCode != 0)
            {
                throw new GarbeTec.Exceptions.StatusCodeException(message, statusCode);
            }
        }

        [Scriptable]
        public string KSGetPackage(string field)
        {
            try
            {
                if (string.IsNullOrEmpty(field))
                {
                    return string.Empty;
                }

                // Keys contain spaces and are compared after trimming and lowercasing, so "Email
                // Subject " matches "email subject"; unknown keys return an empty string.
                switch (field.Trim().ToLower())
                {
                    case "email subject":
                        return Package.Subject;
                    case "email message":
                        return Package.Message;
                    case "webcast subject":
                        return Package.Webcast_Subject;
                    case "webcast message":
                        return Package.Webcast_Message;
                    default:
                        return "";
                }             
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        [Scriptable]
        public string KSGetData(string columnName)
        {
            try
            {
                // Resolves the token against the result set at ResultDataSetEndIndex; an empty
                // result or any exception returns the column name unchanged.
                var results = ExecutionContext.TranslateColumnToken(columnName, ExecutionContext.ResultDataSetEndIndex, false);

                if (string.IsNullOrEmpty(results))
                {
                    return columnName;
                }

                return results;
            }
            catch (Exception)
            {
                return columnName;
            }
        }

        [Scriptable]
        public string KSScheduleEvent(string lookup)
        {
            try
            {
                MitaVel.EventDefinition eventDefinition = KSEventDao.GetEventDefinitionByLookup(lookup);

                // A missing definition returns a message instead of throwing; the text says this
                // also covers inactive events.
                if (eventDefinition == null)
                {
                    return "There is not an event with the lookup: " + lookup + " or the event is inactive.";
                }

                // The new row is a pending, incomplete run of the found event that copies its
                // priority, schedule type and connection.
                MitaVel.Event schedule = new MitaVel.Event();
                schedule.Complete = false;
                schedule.Section = (int)KSEnum.ObjectTypes.Event;
                schedule.SectionID = eventDefinition.Id;
                schedule.Status = 0;
                schedule.Changed_DT = DateTime.Now;
                schedule.Priority = eventDefinition.Priority;
                schedule.ScheduledType = eventDefinition.ScheduleType;
                schedule.Connection_Id = eventDefinition.ConnectionID;

                schedule.Changed_User = "A";
                schedule.Created_User = "A";
                schedule.Description = string.Empty;

                // Inserts the schedule row, then enables the DB module through the utility DAO.
                ScheduleDao.InsertEventDetails(schedule);
                UtilityDao.EnableModule((int)KSEnum.ModuleType.DB);

                // An empty string means success and failures return the exception message, so
                // callers test for empty text rather than catching.
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        [Scriptable]
        public string KSGetSQL(int queryNumber)
        {
            try
            {
                // Query numbers are 1-based: 0 is treated as 1, and 2 reads SQLQueries[1]; an
                // index the collection rejects lands in the catch and returns an empty string.
                if (queryNumber == 0)
                {
                    queryNumber = 1;
                }

                return ExecutionContext.SQLQueries[queryNumber-1];
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        #endregion

        #region "Private Methods"

        /// <summary>
        /// The host calls this after setting every property; it records the caller and raises
        /// Started, so handlers run inside this call.
        /// </summary>
        public void Start(string firedby)
        {
            FiredBy = firedby;
            Started?.Invoke();
        }

        private void CreateNewDataTable(string uniqueColumnValue)
        {
            // Replaces the response dataset with a new one before adding its single table.
            ExecutionContext.ResponseDataset = new DataSet();
            DataTable DT = new DataTable(ContextTableName);

            // The unique column is added first and only for a non-empty value, and the event
            // definition is marked as using it.
            if (!string.IsNullOrEmpty(uniqueColumnValue))
            {
                DT.Columns.Add(UNIQUE_COLUMN_NAME);
                EventDefinition.UniqueColumn = UNIQUE_COLUMN_NAME;
                EventDefinition.UniqueType = _uniqueTableType.Key;
            }

            // Adds one column per global variable name, in dictionary enumeration order.
            foreach (KeyValuePair<string, string> vars in GlobalVariables)
            {
                DT.Columns.Add(vars.Key);
            }
            ExecutionContext.ResponseDataset.Tables.Add(DT);
        }

        private void FillDataTable(string uniqueColumnValue)
        {
            DataTable DT = ExecutionContext.ResponseDataset.Tables[0];

            DataRow NewRow = DT.NewRow();

            // The Contains check covers later calls that pass a value when the table was created
            // without the unique column.
            if (!string.IsNullOrEmpty(uniqueColumnValue) && DT.Columns.Contains(UNIQUE_COLUMN_NAME))
            {
                NewRow[UNIQUE_COLUMN_NAME] = uniqueColumnValue.Trim();
            }

            foreach (KeyValuePair<string, string> vars in GlobalVariables)
            {
                // Each cell is the engine's evaluation of the variable name with its edge
                // characters stripped, e.g. "#42%" is stored as "42".
                NewRow[vars.Key] = RemoveAdditionalCharacters(BasicObject.Evaluate(vars.Key));
            }
            DT.Rows.Add(NewRow);
        }

        private string RemoveAdditionalCharacters(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Only a leading '#' is removed.
            if (input.StartsWith(_chatactersToremove[2].ToString()))
            {
                input = input.Substring(1);
            }

            // Drops at most one trailing character, trying '%', '&' and '#' in that order and
            // stopping at the first match; "12%#" becomes "12%".
            foreach (var c in _chatactersToremove)
            {
                if (input.LastIndexOf(c) == input.Length-1)
                {
                    input = input.Substring(0, input.Length - 1);
                    break;
                }
            }
            return input;
        }
        #endregion

    }
}
