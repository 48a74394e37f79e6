/*
 * Turns one action deliverable into saved out action rows. GenerateDeliverable fills a KSOutAction
 * from AppEvent, the current package and the result row range, then branches on DeliverableType.
 * List-based types build a fresh row per entry with NewOutAction, while create file and web API
 * use the row built first. Text fields pass through ExecutionContext.SubstituteText for the
 * current row range. Each row is saved through ActionDAO, and only a positive Id marks the context
 * and records the row. The matching property must be set before the call, and the two Synergy
 * types also need the OEM SynergyModule setting.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using MitaVel.Synergy;
using TorroTec;
using System;
using System.Collections.Generic;

namespace ALMELIX
{
    /// <summary>
    /// Creates out action rows for one action deliverable type: create file, submit SQL, run
    /// program, basic script, web API call or a workflow or document request.
    /// </summary>
    public class OutActionGenerator : DeliverableGeneratorBase
    {
        #region Fields
        /// <summary>
        /// Passed as the class name to every logger call in this generator.
        /// </summary>
        private string _className;
        /// <summary>
        /// Saves each out action row and, for web API actions, the substituted parameter values.
        /// </summary>
        private ActionDAO _actionDAO;
        /// <summary>
        /// Used only to read the OEM SynergyModule setting that gates both Synergy branches.
        /// </summary>
        private UtilityDAO _utilityDAO;
        /// <summary>
        /// These labels are written to TypeDescription, one per branch, so each saved row records
        /// which kind of action it is.
        /// </summary>
        private const string CREATE_STRING = "Create File";
        private const string SUBMIT_SQL = "Submit SQL";
        private const string RUN_PROGRAM = "Run Program";
        private const string RUN_BASIC_SCRIPT = "Run Basic Script";
        private const string WEB_API = "Web Api";
        private const string SYNERGY_WORKFLOW = "Synergy Workflow";
        private const string SYNERGY_DOCUMENT = "Synergy Document";
        #endregion

        #region Properties
        /// <summary>
        /// Inputs for the branches: only the property that matches DeliverableType is read. If it
        /// is null when its branch runs, the access throws, and the error is only logged.
        /// </summary>
        public List<RunBasicScript> BasicScripts { get; set; }
        public List<RunProgram> Programs { get; set; }
        public List<SubmitSQL> SubmitSQLs { get; set; }
        public CreateFileDeliverable CreateFile { get; set; }
        public WebAPIDeliverable WebAPIDeliv { get; set; }
        public List<SynWorkflowDefinition> SynRequests { get; set; }
        public List<SynDocumentDefinition> SynDocuments { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Both DAOs share the logger from the base class, so log output from the data calls goes
        /// to the same place as this generator's.
        /// </summary>
        public OutActionGenerator()
        {
            _className = "OutActionGenerator";
            _actionDAO = new ActionDAO(this.logger);
            _utilityDAO = new UtilityDAO(this.logger);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Each item in a list gets its own new KSOutAction, so every save works on a separate
        /// object and each list entry keeps its own values.
        /// </summary>
        public override void GenerateDeliverable(SubscriberBase Subscriber)
        {
            // outAction is declared outside the try so the ForEach lambdas can reassign the
            // captured variable for each item.
            string proc = "GenerateDeliverable";
            logger.EntryMessage(this._className, proc);
            KSOutAction outAction;
            try
            {
                // Only the create file and web API branches save this object; the list branches
                // replace it with NewOutAction for each entry.
                outAction = new KSOutAction();
                outAction.IsNew = true;
                outAction.IsComplete = false;
                outAction.Status = 0;
                outAction.Description = string.Empty;
                outAction.Section = AppEvent.Section;
                outAction.EventID = AppEvent.SectionID;
                outAction.PackageID = ExecutionContext.CurrentPackage.Id;
                outAction.ActionType = (int)DeliverableType;
                // The same base date value is used for both create and modify, so a new row starts
                // with the two equal.
                outAction.CreateDate = this.CREATED_MODIFIED_DATE;
                outAction.ModifiedDate = this.CREATED_MODIFIED_DATE;
                outAction.CreatedBy = DB_USER;
                outAction.ModifiedBy = DB_USER;
                outAction.Created_version = KS_VERSION;
                outAction.Modified_version = KS_VERSION;
                // The result row range is stored so the action works on the same slice of the
                // dataset that was used for substitution.
                outAction.StartIndex = ExecutionContext.ResultDataSetIndex;
                // The end index pairs with StartIndex; both are read again at each SubstituteText
                // call below.
                outAction.EndIndex = ExecutionContext.ResultDataSetEndIndex;
                //create file deliverable
                if (DeliverableType == DeliverableTypes.Action_File && !string.IsNullOrEmpty(CreateFile.FileSpec))
                {
                    // Empty FileData is stored as an empty string rather than passed through
                    // substitution.
                    outAction.CreateFileData = !string.IsNullOrEmpty(CreateFile.FileData)
                            ? ExecutionContext.SubstituteText(CreateFile.FileData, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false) : string.Empty;
                    // The marker text "=email_message_text" swaps the file body for the package's
                    // message.
                    outAction.CreateFileData = outAction.CreateFileData == "=email_message_text" ? ExecutionContext.CurrentPackage.Message : outAction.CreateFileData;
                    // The append and overwrite flags are copied as they are, with no substitution.
                    outAction.CreateFileAppend = CreateFile.IsFileAppend;
                    outAction.CreateFileOverwrite = CreateFile.IsFileOverwrite;
                    outAction.CreateFileSpec = !string.IsNullOrEmpty(CreateFile.FileSpec)
                                  ? ExecutionContext.SubstituteText(CreateFile.FileSpec, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false) : string.Empty;
                    // Set after all fields are filled, just before the single save for this
                    // branch.
                    outAction.TypeDescription = CREATE_STRING;
                    _actionDAO.SaveUpdateOutAction(outAction);
                    // Success is judged by the Id on this object after the save; an Id of 0 or
                    // less adds nothing to the context and leaves the flag unset.
                    if (outAction.Id > 0)
                    {
                        ExecutionContext.ActionDeliverableCreated = true;
                        ExecutionContext.CreateFiles.Add(outAction);
                    }

                }

                //submit sql deliverable
                if (DeliverableType == DeliverableTypes.Action_Submit_SQL)
                {
                    // An empty list saves no rows and leaves ActionDeliverableCreated unchanged.
                    SubmitSQLs.ForEach(submitsql =>
                    {
                        outAction = NewOutAction();
                        // The final true passed to SubstituteText is used only for SQL, which sets
                        // it differently from the other substitutions.
                        outAction.SubmitSQL = ExecutionContext.SubstituteText(submitsql.SubmitSQLScript, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, true);
                        // Each SubmitSQL entry must have a Connection, since both its Id and Text
                        // are read here.
                        outAction.ConnectionID = submitsql.Connection.Id;
                        outAction.TypeDescription = SUBMIT_SQL;
                        // For SQL actions RunWait takes the WaitForReports value, not a separate
                        // wait setting.
                        outAction.RunWait = submitsql.WaitForReports;
                        outAction.ConnectionName = submitsql.Connection.Text;
                        // The connection id and name are also written back onto the source
                        // definition.
                        submitsql.Connection_Id = outAction.ConnectionID;
                        submitsql.Connection_Name = outAction.ConnectionName;
                        // Each entry is saved on its own. If one save throws, the entries before
                        // it stay saved and flagged, and the rest are skipped.
                        _actionDAO.SaveUpdateOutAction(outAction);
                        if (outAction.Id > 0)
                        {
                            ExecutionContext.ActionDeliverableCreated = true;
                            ExecutionContext.SubmitSQLs.Add(outAction);
                        }
                    });
                }

                //run program deliverable
                if (DeliverableType == DeliverableTypes.Action_Run_Program)
                {
                    Programs.ForEach(program =>
                    {
                        outAction = NewOutAction();
                        // An empty command or program name is stored as null here, whereas create
                        // file stores empty text as an empty string.
                        outAction.RunCommand = !string.IsNullOrEmpty(program.RunCommand) ? ExecutionContext.SubstituteText(program.RunCommand, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false) : null;
                        outAction.RunProgram = !string.IsNullOrEmpty(program.RunProgramName) ? ExecutionContext.SubstituteText(program.RunProgramName, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false) : null;
                        outAction.RunWait = program.RunWait;
                        outAction.TypeDescription = RUN_PROGRAM;
                        _actionDAO.SaveUpdateOutAction(outAction);
                        if (outAction.Id > 0)
                        {
                            ExecutionContext.ActionDeliverableCreated = true;
                            ExecutionContext.RunPrograms.Add(outAction);
                        }
                    });
                }

                //run basic script deliverable
                if (DeliverableType == DeliverableTypes.Action_Run_Basic_Script)
                {
                    BasicScripts.ForEach(script =>
                    {
                        outAction = NewOutAction();
                        outAction.TypeDescription = RUN_BASIC_SCRIPT;
                        // The script is referenced by id only; no text substitution happens for
                        // basic scripts.
                        outAction.ScriptID = script.Id;
                        _actionDAO.SaveUpdateOutAction(outAction);
                        if (outAction.Id > 0)
                        {
                            ExecutionContext.ActionDeliverableCreated = true;
                            ExecutionContext.BasicScrips.Add(outAction);
                        }
                    });
                }

                //call web api deliverable
                if (DeliverableType == DeliverableTypes.Action_Call_Web_API)
                {
                    // One row is saved for the whole web API deliverable, not one per parameter.
                    outAction.TypeDescription = WEB_API;
                    outAction.WebApiDeliverableID = WebAPIDeliv.Id;
                    // Parameter rows are linked through outAction.Id, so they are inserted even
                    // when the save returned no valid id.
                    _actionDAO.SaveUpdateOutAction(outAction);
                    // Declared outside the lambda and overwritten for each parameter, so it holds
                    // only the last value after the loop.
                    string replacedParamValue = string.Empty;
                    WebAPIDeliv.WebApi.Parameters.ForEach(parameter =>
                    {
                        // Each parameter value is substituted separately with the same row range
                        // as the action.
                        replacedParamValue = ExecutionContext.SubstituteText(parameter.Value, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false);
                        // Stored under the parameter's own Id together with the action's Id, which
                        // links the values to this row.
                        _actionDAO.InsertDeliverableReplacedParam(parameter.Id, replacedParamValue, outAction.Id);
                    });
                    if (outAction.Id > 0)
                    {
                        // Web API actions set the flag but are not added to any list in the
                        // context.
                        ExecutionContext.ActionDeliverableCreated = true;
                    }
                }

                //Synergy WorkFlow deliverable
                if (DeliverableType == DeliverableTypes.Synergy_WorkFlow)
                {
                    // Workflow requests are only created when the OEM setting SynergyModule is
                    // exactly "1".
                    if (!string.IsNullOrEmpty(_utilityDAO.GetOEMConfiguration("SynergyModule")) && _utilityDAO.GetOEMConfiguration("SynergyModule") == "1")
                    {
                        SynRequests.ForEach(request =>
                        {
                            // A separate row is built for each workflow request in SynRequests.
                            outAction = NewOutAction();
                            outAction.TypeDescription = SYNERGY_WORKFLOW;
                            // -1 stands for no server when the event has no workflow deliverable.
                            var synGFServerId = AppEvent.EventDefinition.SynergyWorkFlowDeliverable != null ? AppEvent.EventDefinition.SynergyWorkFlowDeliverable.SynergyServerId : -1;
                            // Synergy rows keep the server id in ScriptID, so readers of that
                            // field must check TypeDescription to know what it holds.
                            outAction.ScriptID = synGFServerId;
                            // The request's XML is the text that substitution runs on.
                            string synXML = request.SynParam.SynXML;
                            // The XML mode must be set back to PlainText after substitution,
                            // because the context is shared with later substitutions; an exception
                            // before the reset leaves it in XML mode.
                            ExecutionContext.TranstalateType = TranstalateTypeEnum.XML;
                            // The substituted XML is stored in RunCommand, the same field run
                            // program actions use for their command.
                            outAction.RunCommand = ExecutionContext.SubstituteText(synXML, 
                                                        ExecutionContext.ResultDataSetIndex, 
                                                        ExecutionContext.ResultDataSetEndIndex, 
                                                        true, false);
                            ExecutionContext.TranstalateType = TranstalateTypeEnum.PlainText; ;
                            _actionDAO.SaveUpdateOutAction(outAction);
                            if (outAction.Id > 0)
                            {
                                ExecutionContext.ActionDeliverableCreated = true;
                                ExecutionContext.SynergyRequests.Add(outAction);
                            }
                        });
                    }
                    else
                    {
                        // When the OEM setting is off, no row is created and the flag stays
                        // unchanged; only this info line records why.
                        logger.Info(_className, proc, "Synergy WorkFlow Action is not allowed for this OEM");
                    }
                }

                //Synergy Document deliverable
                if (DeliverableType == DeliverableTypes.Synergy_Document)
                {
                    // This is the same OEM check as the workflow branch, so one setting enables or
                    // blocks both Synergy types.
                    if (!string.IsNullOrEmpty(_utilityDAO.GetOEMConfiguration("SynergyModule")) && _utilityDAO.GetOEMConfiguration("SynergyModule") == "1")
                    {
                        SynDocuments.ForEach(document =>
                        {
                            // A separate row is built for each document definition in
                            // SynDocuments.
                            outAction = NewOutAction();
                            outAction.TypeDescription = SYNERGY_DOCUMENT;
                            // Stored in ScriptID, the same field basic scripts use for their
                            // script id.
                            var synGFServerId = AppEvent.EventDefinition.SynergyDocumentDeliverable?.SynergyServerId ?? -1;
                            // Null-conditional form of the workflow fallback: a missing document
                            // deliverable gives -1.
                            outAction.ScriptID = synGFServerId;
                            string synXML = document.SynParam.SynXML;
                            // As in the workflow branch, XML mode applies only to this one
                            // substitution and is reset right after.
                            ExecutionContext.TranstalateType = TranstalateTypeEnum.XML;
                            outAction.RunCommand = ExecutionContext.SubstituteText(synXML,
                                                        ExecutionContext.ResultDataSetIndex,
                                                        ExecutionContext.ResultDataSetEndIndex,
                                                        true, false);
                            // The body substitution below runs in PlainText mode, because the
                            // reset happens first.
                            ExecutionContext.TranstalateType = TranstalateTypeEnum.PlainText;
                            // The document body is kept in CreateFileData, reusing the create file
                            // fields.
                            outAction.CreateFileData = ExecutionContext.SubstituteText(document.SynParam.Body, ExecutionContext.ResultDataSetIndex, ExecutionContext.ResultDataSetEndIndex, true, false);
                            //with this parameter we will determine weather to use files or not.
                            outAction.CreateFileAppend = document.SynParam.UseFiles;
                            //With this parameter we will define if it is require run reports as option for this deliverable
                            outAction.CreateFileOverwrite = document.SynParam.UseReports;
                            // Document rows are recorded in SynergyDocuments, separate from
                            // workflow rows.
                            _actionDAO.SaveUpdateOutAction(outAction);
                            if (outAction.Id > 0)
                            {
                                ExecutionContext.ActionDeliverableCreated = true;
                                ExecutionContext.SynergyDocuments.Add(outAction);
                            }
                        });
                    }
                    else
                    {
                        logger.Info(_className, proc, "Synergy Document Action is not allowed for this OEM");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole call at that point. Rows saved earlier stay saved:
                // for example, if the third of five SQL entries throws, two rows exist and three
                // are never built.
                logger.Error(_className, proc, ex);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Sets the same common fields as the block at the start of GenerateDeliverable, so a field
        /// added to one should be added to the other.
        /// </summary>
        private KSOutAction NewOutAction()
        {
            // AppEvent and ExecutionContext are read at each call, so every row takes the package
            // and row range current when it is built.
            return new KSOutAction
            {
                IsNew = true,
                IsComplete = false,
                Status = 0,
                Description = string.Empty,
                Section = AppEvent.Section,
                EventID = AppEvent.SectionID,
                PackageID = ExecutionContext.CurrentPackage.Id,
                ActionType = (int)DeliverableType,
                CreateDate = this.CREATED_MODIFIED_DATE,
                ModifiedDate = this.CREATED_MODIFIED_DATE,
                CreatedBy = DB_USER,
                ModifiedBy = DB_USER,
                Created_version = KS_VERSION,
                Modified_version = KS_VERSION,
                StartIndex = ExecutionContext.ResultDataSetIndex,
                EndIndex = ExecutionContext.ResultDataSetEndIndex
            };
        }
        #endregion
    }
}
