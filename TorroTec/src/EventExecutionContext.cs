#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Data;
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;
using KSModule;

#endregion Using Directives

namespace TorroTec
{
    ///<summary>
    ///KSContext
    ///</summary>
    public class EventExecutionContext : IEventExecutionContext
    {
        #region Members

        private KSDBDAO _dbDao;
        protected IKSLogger _logger;
        private CancellationToken _token;
        private int _translationAttempts;
        public ALMELIXHelper helper;
        private string _className = "EventExecutionContext";
        private Regex _regex;
        private const string REGEX_PATTERN = @"{(?!BEGIN\*HTML|END\*HTML|"")(.*?)}";

        #endregion Members

        #region Properties
        ///<summary>
        ///ResponseValues
        ///</summary>
        public Dictionary<string, string> ResponseValues { get; set; }

        ///<summary>
        ///Event
        ///</summary>
        public MitaVel.Event Event { get; set; }

        ///<summary>
        ///ChangeConnectionDetails
        ///</summary>
        public Tuple<KSClientDAO.IDbRepository, ClientConnection> ChangeConnectionDetails { get; internal set; }

        ///<summary>
        ///ChangeTable
        ///</summary>
        public string ChangeTable { get; set; }

        ///<summary>
        ///changedItems
        ///</summary>
        public List<KSChangedItem> ChangedItems { get; set; } = new List<KSChangedItem>();

        ///<summary>
        ///ChangeColumns
        ///</summary>
        public List<QueryChangeDefinition> ChangeColumns { get; set; }

        ///<summary>
        ///Whole Dataset to all result
        ///</summary>

        public DataSet ResponseDataset { get; set; } = new DataSet();

        ///<summary>
        ///SQLQueries
        ///</summary>

        public List<string> SQLQueries { get; set; }

        ///<summary>
        ///TriggerCounter
        ///</summary>
        public int TriggerCounter { get; set; }

        ///<summary>
        ///ResultDataSetIndex
        ///</summary>
        public int ResultDataSetIndex { get; set; }

        ///<summary>
        ///ResultDataSetEndIndex
        ///</summary>
        public int ResultDataSetEndIndex { get; set; }

        ///<summary>
        ///ResponseDatasetChanges
        ///</summary>
        public DataSet ResponseDatasetChanges { get; set; } = new DataSet();

        ///<summary>
        ///AttachmentPath
        ///</summary>
        public string AttachmentPath { get; set; }

        ///<summary>
        ///IsAggregatePackage
        ///</summary>
        public bool IsAggregatePackage
        {
            get
            {
                return (Event.EventDefinition.EmailDeliverable != null && Event.EventDefinition.EmailDeliverable.IsAggregate)
                    || (Event.EventDefinition.WebcastDeliverable != null && Event.EventDefinition.WebcastDeliverable.IsAggregate)
                    || (Event.EventDefinition.CreateFileDeliv != null && Event.EventDefinition.CreateFileDeliv.IsAggregate)
                    || (Event.EventDefinition.SMSDeliverable != null && Event.EventDefinition.SMSDeliverable.IsAggregate)
                    || (Event.EventDefinition.SynergyDocumentDeliverable != null && Event.EventDefinition.SynergyDocumentDeliverable.IsAggregate)
                    || (Event.EventDefinition.SynergyWorkFlowDeliverable != null && Event.EventDefinition.SynergyWorkFlowDeliverable.IsAggregate);
            }
        }

        ///<summary>
        ///CurrentPackage
        ///</summary>
        public Package CurrentPackage { get; set; }
        #endregion Properties

        #region Deliveries

        ///<summary>
        ///Packages
        ///</summary>
        public List<Package> Packages { get; set; }

        ///<summary>
        ///Emails
        ///</summary>
        public List<Email> Emails { get; set; }

        ///<summary>
        ///SMSs
        ///</summary>
        public List<SMS> SMSs { get; set; }

        ///<summary>
        ///Webcasts
        ///</summary>
        public List<KSOutWebcast> Webcasts { get; set; }

        ///<summary>
        ///CopyFiles
        ///</summary>
        public List<CopyFile> CopyFiles { get; set; }

        ///<summary>
        ///SubmitSQL
        ///</summary>
        public List<KSOutAction> SubmitSQLs { get; set; }

        ///<summary>
        ///CreateFiles
        ///</summary>
        public List<KSOutAction> CreateFiles { get; set; }

        ///<summary>
        ///RunPrograms
        ///</summary>
        public List<KSOutAction> RunPrograms { get; set; }

        ///<summary>
        ///BasicScrips
        ///</summary>
        public List<KSOutAction> BasicScrips { get; set; }

        ///<summary>
        ///SynergyRequests
        ///</summary>
        public List<KSOutAction> SynergyRequests { get; set; }

        ///<summary>
        ///SynergyDocuments
        ///</summary>
        public List<KSOutAction> SynergyDocuments { get; set; }

        #endregion Deliveries

        #region KS Report Extract variables

        ///<summary>
        ///Reports
        ///</summary>
        public List<Attachment> Reports { get; set; }

        ///<summary>
        ///Files
        ///</summary>
        public List<Attachment> Files { get; set; }

        ///<summary>
        ///Dependencies
        ///</summary>
        public List<Event> Dependencies { get; set; }

        ///<summary>
        ///ReportDeliverableCreated
        ///</summary>
        public bool ReportDeliverableCreated { get; set; }

        ///<summary>
        ///ActionDeliverableCreated
        ///</summary>
        public bool ActionDeliverableCreated { get; set; }

        ///<summary>
        ///EmailDeliverableCreated
        ///</summary>
        public bool EmailDeliverableCreated { get; set; }

        ///<summary>
        ///SMSDeliverableCreated
        ///</summary>
        public bool SMSDeliverableCreated { get; set; }

        ///<summary>
        ///WebcastDeliverableCreated
        ///</summary>
        public bool WebcastDeliverableCreated { get; set; }

        ///<summary>
        ///CopyFileDeliverableCreated
        ///</summary>
        public bool CopyFileDeliverableCreated { get; set; }

        ///<summary>
        ///DependencyCreated
        ///</summary>
        public bool DependencyCreated { get; set; }

        ///<summary>
        ///TranstalateType
        ///</summary>
        public TranstalateTypeEnum TranstalateType { get; set; }      

        ///<summary>
        ///ResultDataTable
        ///</summary>
        public DataTable ResultDataTable { get; set; }

        #endregion KS Report Extract variables

        ///<summary>
        ///MainTriggerId
        ///</summary>
        public int MainTriggerId { get; set; }

        /// <summary>
        /// string with the template to use for the data snippet.
        /// </summary>
        public string JsonTemplate { get; set; } 

        /// <summary>
        /// WebApiParameterValues
        /// </summary>
        public List<string> WebApiParameterValues { get; set; }  

        #region Constructor

        ///<summary>
        ///KSContext
        ///</summary>
        /// <param name="logger"></param>
        /// <param name="token"></param>
        public EventExecutionContext(IKSLogger logger, CancellationToken token)
        {
            //Collection Objects
            _regex = new Regex(REGEX_PATTERN);
            Packages = new List<Package>();
            Emails = new List<Email>();
            SMSs = new List<SMS>();
            Webcasts = new List<KSOutWebcast>();
            CopyFiles = new List<CopyFile>();
            SubmitSQLs = new List<KSOutAction>();
            RunPrograms = new List<KSOutAction>();
            BasicScrips = new List<KSOutAction>();
            CreateFiles = new List<KSOutAction>();
            Reports = new List<Attachment>();
            Files = new List<Attachment>();
            Dependencies = new List<MitaVel.Event>();
            SynergyRequests = new List<KSOutAction>();
            SynergyDocuments = new List<KSOutAction>();
            AttachmentPath = ConfigurationManager.AppSettings["AttachmentPath"].ToString().GetFolderWithBackslash();

            _logger = logger;
            _token = token;
            helper = new ALMELIXHelper(logger);  
            SQLQueries = new List<string>();
            if (!int.TryParse(ConfigurationManager.AppSettings["TranslationAttempts"], out _translationAttempts))
                _translationAttempts = 1;

            TranstalateType = TranstalateTypeEnum.Standard;
            _dbDao = new KSDBDAO(_logger);
        }

        public EventExecutionContext()
        {
            //Collection Objects
            _regex = new Regex(REGEX_PATTERN);
            Packages = new List<Package>();
            Emails = new List<Email>();
            SMSs = new List<SMS>();
            Webcasts = new List<KSOutWebcast>();
            CopyFiles = new List<CopyFile>();
            SubmitSQLs = new List<KSOutAction>();
            RunPrograms = new List<KSOutAction>();
            BasicScrips = new List<KSOutAction>();
            CreateFiles = new List<KSOutAction>();
            Files = new List<Attachment>();
            Dependencies = new List<MitaVel.Event>();
            SynergyRequests = new List<KSOutAction>();
            SQLQueries = new List<string>();
            _logger = KSLogger.KSLoggerFactory.getInstance().getKSLogger(KSLogger.Category.Service.ToString());
            helper = new ALMELIXHelper(_logger);
            if (!int.TryParse(ConfigurationManager.AppSettings["TranslationAttempts"], out _translationAttempts))
                _translationAttempts = 1;

            TranstalateType = TranstalateTypeEnum.Standard;
            _dbDao = new KSDBDAO(_logger);
        }
        #endregion Constructor

        #region KS Report Extract Methods

        /// <summary>
        /// SubstituteText
        /// </summary>
        public virtual string SubstituteText(string rawinputString, int startIndex, int endIndex = -1, bool isPlainText = true, bool isSubmit = false)
        {
            string currentMethod = "SubstituteText";
            try
            {
                //Base on old implementation, we loop the number of time we do the translation to get alll the variables.
                var matches = GetMatches(rawinputString);
                var current_attempt = 0;
                while (matches.Count > 0 && current_attempt < _translationAttempts)
                {
                    _token.ThrowIfCancellationRequested();
                    rawinputString = ReplaceBeginEndRepeatWithResponseValues(rawinputString, startIndex, endIndex, !isPlainText, isSubmit);
                    current_attempt += 1;
                    _logger.Debug(_className, currentMethod, $"Translating text : {rawinputString} run number {current_attempt}");
                    matches = GetMatches(rawinputString);
                }
                _logger.Info(_className, currentMethod, $"Translating text : {rawinputString} - Total run number {current_attempt}");
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }

            return rawinputString;
        }

        /// <summary>
        /// SubstituteJsonTemplate
        /// </summary>
        /// <param name="template"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        /// <param name="isPlainText"></param>
        public virtual string SubstituteJsonTemplate(string template, int startIndex, int endIndex = -1, bool isPlainText = true)
        {
            string currentMethod = "SubstituteJsonTemplate";
            try
            {
                DataTableToJson helper = new DataTableToJson();
                var columns = helper.GetColumns(template);
                var cleanresponseDt = helper.ReduceTable(this.ResultDataTable, columns);
                var columnSplitted = helper.SplitDataTable(cleanresponseDt, columns);
                helper.FlatDataTables(columnSplitted);
                return helper.ReplaceTokens(columnSplitted, template);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }

            return template;
        }

        /// <summary>
        /// Replaces the begin end repeat with response values.
        /// </summary>
        /// <param name="rawinputString">The rawinput string.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="endIndex">The end index.</param>
        /// <param name="isHTMLformat">if set to <c>false</c> [boolean].</param>
        /// <returns></returns>
        public virtual string ReplaceBeginEndRepeatWithResponseValues(string rawinputString, int startIndex, int endIndex = -1, bool isHTMLformat = false, bool isSubmit = false)
        {
            string currentMethod = "ReplaceBeginEndRepeatAndParamValues";
            StringBuilder sb = new StringBuilder();
            string outputString = string.Empty;
            try
            {
                _logger.EntryMessage(_className, currentMethod);
                string leftString = string.Empty;
                string repeatString = string.Empty;
                string rightString = string.Empty;

                _token.ThrowIfCancellationRequested();
                if (rawinputString.Contains("<!--BEGIN*REPEAT-->"))
                    rawinputString = rawinputString.Replace("<!--BEGIN*REPEAT-->", "{BEGIN*REPEAT}");
                if (rawinputString.Contains("<!--END*REPEAT-->"))
                    rawinputString = rawinputString.Replace("<!--END*REPEAT-->", "{END*REPEAT}");

                if (rawinputString.Contains("{BEGIN*REPEAT}"))
                {
                    leftString = rawinputString.GetLeftString("{BEGIN*REPEAT}");
                    if (rawinputString.Contains("{END*REPEAT}"))
                    {
                        repeatString = rawinputString.GetStringInbetween("{BEGIN*REPEAT}", "{END*REPEAT}");
                        rightString = rawinputString.GetRightString("{END*REPEAT}");
                    }
                    else
                    {
                        repeatString = rawinputString.GetRightString("{BEGIN*REPEAT}");
                    }
                    //Lets apply the format base in the format to the tokens
                    sb.Append(SubstituteValuesFromResponse(leftString, startIndex, isHTMLformat, isSubmit));

                    if (ResponseDataset.Tables != null && ResponseDataset.Tables.Count > 0)
                    {
                        if (endIndex == -1)
                        {
                            if (ResponseDataset.Tables[0] != null)
                                endIndex = ResponseDataset.Tables[0].Rows.Count;
                        }
                        for (int index = startIndex; index < endIndex; index++)
                        {
                            sb.Append(SubstituteValuesFromResponse(repeatString, index, isHTMLformat, isSubmit));
                        }
                    }

                    //is the right side has another repeat structure, just add it
                    if (rightString.Contains("{BEGIN*REPEAT}"))
                        sb.Append(rightString);
                    else//Lets apply the format base in the format to the tokens
                        sb.Append(SubstituteValuesFromResponse(rightString, startIndex, isHTMLformat, isSubmit));
                    outputString = sb.ToString();
                }
                else
                {
                    //Lets apply the format base in the format to the tokens
                    outputString = SubstituteValuesFromResponse(rawinputString, startIndex, isHTMLformat, isSubmit);
                }

                //Is there another repeat section?
                if (outputString.Contains("{BEGIN*REPEAT}"))
                    outputString = ReplaceBeginEndRepeatWithResponseValues(outputString, startIndex, endIndex, isHTMLformat, isSubmit);

                //KS custome style
                if (outputString.Contains(@"class=""ks-repeat"""))
                    outputString = outputString.Replace(@"class=""ks-repeat""", string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }
            _logger.ExitMessage(_className, currentMethod);
            return outputString;
        }

        /// <summary>
        /// Substitutes the values from response.
        /// </summary>
        /// <param name="stringchunk">The stringchunk.</param>
        /// <param name="resultSetIndex">Index of the result set.</param>
        /// <param name="isHTMLformat">if set to <c>false</c> [boolean].</param>
        /// <returns></returns>
        public virtual string SubstituteValuesFromResponse(string stringchunk, int resultSetIndex, bool isHTMLformat = false, bool isSubmit = false)
        {
            string outputString = stringchunk;
            string currentMethod = "SubstituteValuesFromResponse";

            try
            {
                var matches = GetMatches(stringchunk);

                var index = 0;
                var total_attempt = 0;
                // same as old logic, we iterate depending of the translation attempts to get all the variables replaced.
                while (total_attempt < _translationAttempts)
                {
                    foreach (Match match in matches)
                    {
                        _token.ThrowIfCancellationRequested();

                        string key = match.Groups[1].Value;
                        string keytemp = match.Value;
                        string columnValue = string.Empty;
                        bool found = false;

                        columnValue = helper.TranslateDateVariable(key, Event.EventDefinition.LastChecked);
                        if (columnValue.Equals(key))
                        {
                            columnValue = TranslateColumnToken(key, resultSetIndex, ref found, GarbeTec.HTMLUtility.IsColumnWithOperator(key, isHTMLformat), isSubmit);
                            if (TranstalateType == TranstalateTypeEnum.XML)
                                columnValue = StringUtility.EscapeSpecialCharactersXML(columnValue);
                        }

                        if (!columnValue.Equals(key) || found)
                            outputString = outputString.Replace(keytemp, columnValue);
                        else
                            index = outputString.IndexOf(key, index) + 1;
                    }
                    matches = GetMatches(outputString);
                    if (matches.Count == 0)
                        total_attempt = _translationAttempts;
                    else
                        total_attempt += 1;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }
            return outputString;
        }

        /// <summary>
        /// FilterChangedItems
        /// </summary>
        public virtual string FilterChangedItems()
        {
            return string.Empty;
        }

        ///<summary>
        ///TranslateColumnToken
        ///</summary>
        public string TranslateColumnToken(string columnToken, int index, bool isHTMLformat = false)
        {
            string currentMethod = "TranslateColumnToken";
            string originalValue = columnToken;
            string columnValue = string.Empty;
            KSColumn ksCol = new KSColumn(columnToken, isHTMLformat);
            try
            {
                if (string.IsNullOrEmpty(columnToken))
                    return columnToken;
                bool found = false;
                foreach (DataTable dt in ResponseDataset.Tables)
                {
                    columnValue = string.Empty;
                    //This is the algoritm dealing with *Last_Value@
                    if (ksCol.Name.Left(12) == ALMELIXHelper.LAST_VALUE)
                    {
                        string columnChanged = ksCol.Name.Substring(12);
                        if (dt.Columns.Contains(Event.EventDefinition.UniqueColumn))
                        {
                            string uniqueValue = dt.Rows[index][Event.EventDefinition.UniqueColumn].ToString();
                            //Step 1 - Next, we back to the ChangedItem Dataset trying if possible to find the value before the changed value:
                            columnValue = FindLastValue(columnChanged, uniqueValue, index);
                            if (!columnValue.Equals(columnChanged))
                                found = true;
                            //Step 2 - If the value is found in the ChangedItem Dataset, we display it
                            //Step 3 - In case the value is NOT found in the ChangedItem Dataset, we use the database table to reconstruct the last Old Value based on the column:
                            else
                            {
                                originalValue = GetOldValueBasedOnColumn(originalValue, Event.EventDefinition.Id, columnChanged,
                                    uniqueValue);
                            }
                        }
                    }

                    //Lets apply the format base in the format to the tokens
                    if (dt.Columns.Contains(ksCol.Name) && dt.Rows.Count > 0)
                    {
                        found = true;
                        ksCol.Load(dt.Columns, dt.Rows[index]);
                        columnValue = ksCol.Value;
                    }
                    if (found) break;
                    columnToken = originalValue;
                }
                columnValue = helper.ReplaceEscapeChars(columnValue);
                //Just in case the data does not exist
                if (!found)
                    columnValue = originalValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }

            return columnValue;
        }

        ///<summary>
        ///TranslateColumnToken
        ///</summary>
        public string TranslateColumnToken(string columnToken, int index, ref bool found, bool isHTMLformat = false, bool isSubmit = false)
        {
            string currentMethod = "TranslateColumnToken";
            string originalValue = columnToken;
            string columnValue = string.Empty;
            KSColumn ksCol = new KSColumn(columnToken, isHTMLformat);
            try
            {
                if (string.IsNullOrEmpty(columnToken))
                    return columnToken;
                bool isFound = false;
                foreach (DataTable dt in ResponseDataset.Tables)
                {
                    columnValue = string.Empty;
                    if (dt.Rows.Count > 0 && dt.Rows.Count > index)
                    {
                        //This is the algoritm dealing with *Last_Value@
                        if (ksCol.Name.Left(12) == ALMELIXHelper.LAST_VALUE)
                        {
                            string columnChanged = ksCol.Name.Substring(12);
                            if (dt.Columns.Contains(Event.EventDefinition.UniqueColumn))
                            {
                                string uniqueValue = dt.Rows[index][Event.EventDefinition.UniqueColumn].ToString();
                                //Step 1 - Next, we back to the ChangedItem Dataset trying if possible to find the value before the changed value:
                                columnValue = FindLastValue(columnChanged, uniqueValue, index);
                                if (!columnValue.Equals(columnChanged))
                                    isFound = true;
                                //Step 2 - If the value is found in the ChangedItem Dataset, we display it
                                //Step 3 - In case the value is NOT found in the ChangedItem Dataset, we use the database table to reconstruct the last Old Value based on the column:
                                else
                                {
                                    originalValue = GetOldValueBasedOnColumn(originalValue, Event.EventDefinition.Id, columnChanged,
                                        uniqueValue);
                                }
                            }
                        }

                        //Lets apply the format base in the format to the tokens
                        if (dt.Columns.Contains(ksCol.Name))
                        {
                            isFound = true;
                            ksCol.Load(dt.Columns, dt.Rows[index]);
                            columnValue = isSubmit ? ksCol.Value.Replace("'", "''") : ksCol.Value;
                        }
                        if (isFound) break;
                    }
                    columnToken = originalValue;
                }
                found = isFound;
                columnValue = helper.ReplaceEscapeChars(columnValue);
                //Just in case the data does not exist
                if (!isFound)
                    columnValue = originalValue;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, currentMethod, ex);
            }

            return columnValue;
        }

        /// <summary>
        /// Find the last value of the column
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="uniqueValue"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private string FindLastValue(string columnName, string uniqueValue, int index)
        {
            columnName = columnName.Trim();
            uniqueValue = uniqueValue.Trim();
            string columnValue = columnName;
            if (ChangedItems != null)
            {
                foreach (KSChangedItem item in this.ChangedItems)
                {
                    if (item.ChangedName.Trim().EndsWith(columnName) && item.UniqueValue.Trim().Equals(uniqueValue))
                    {
                        columnValue = item.LastChangedValue.Trim();
                        break;
                    }
                }
            }
            return columnValue;
        }

        /// <summary>
        /// Gets the old value of the changed column from the database
        /// </summary>
        /// <param name="originalValue"></param>
        /// <param name="eventId"></param>
        /// <param name="columnChangedName"></param>
        /// <param name="uniqueColumn"></param>
        /// <returns></returns>
        public string GetOldValueBasedOnColumn(string originalValue, int eventId, string columnChangedName, string uniqueColumn)
        {
            return _dbDao.GetChangedItemOldValue(originalValue, eventId, columnChangedName, uniqueColumn);

        }

        private SqlDbType GetDBType(Type theType)
        {
            string currentMethod = "GetDBType";
            SqlParameter p1 = new SqlParameter();
            System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(p1.DbType);
            if (tc.CanConvertFrom(theType))
            {
                p1.DbType = (DbType)tc.ConvertFrom(theType.Name);
            }
            else
            {
                try
                {
                    p1.DbType = (DbType)tc.ConvertFrom(theType.Name);
                }
                catch (Exception ex)
                {
                    _logger.Error(_className, currentMethod, ex);
                }
            }

            return p1.SqlDbType;
        }

        /// <summary>
        /// Gets the matches.
        /// </summary>
        /// <param name="rawInpunt">The raw inpunt.</param>
        /// <returns></returns>
        public MatchCollection GetMatches(string rawInpunt)
        {
            var matches = _regex.Matches(rawInpunt);
            return matches;
        }
        #endregion KS Report Extract Methods
    }
}
