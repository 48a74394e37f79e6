using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using KSContracts;
using KSDAO;
using MitaVel;
using MitaVel.Synergy;
using GarbeTec;
using WelraBex;
using WelraBex.EntityEngine;
using WelraBex.Metamodel;
using WelraBex.Services;

namespace KSAction
{
    /// <summary>
    /// Runs a "Synergy Document" action: creates one "Document" entity in the ERP through
    /// WelraBex's entity service, then one "DocumentAttachment" for each attached file. The action
    /// carries what the event stored for it: the Synergy server id in Script_Id, the document's
    /// field mapping XML in RunCommand, the body in CreateFile.FileData, and whether the package's
    /// files (CreateFile.IsFileAppend) and reports (CreateFile.IsFileOverwrite) are attached.
    /// </summary>
    internal class SynergyDocumentExecutor : BaseService, IActionExecutor
    {
        private string _className;
        private MitaVel.KSAction _action;
        private IKSLogger _logger;

        public SynergyDocumentExecutor(MitaVel.KSAction action, IKSLogger logger)
        {
            this._className = "SynergyDocumentExecutor";
            this._action = action;
            this._logger = logger;
        }

        KSActionTask IActionExecutor.Execute()
        {
            string methodName = "Execute";
            this._logger.EntryMessage(this._className, methodName);
            KSActionTask task = new KSActionTask();
            task.ActionId = this._action.Id;
            task.Attempts = this._action.Attempts;
            task.TypeDescription = this._action.TypeDescription;
            try
            {
                SynServer server = SynergyExecutor.GetServer(this._action.Script_Id, this._logger);
                entitiesClient metadata = InitMetadata(server);
                entityClient entity = InitEntity(server);
                EntityData document = entity.Create(new EntityData
                {
                    EntityName = metadata.Retrieve("Document").Name,
                    Properties = GetDocumentProperties(SynergyHelper.GetMappingInfo(this._action.RunCommand), this._action.CreateFile.FileData).ToArray()
                });
                object documentId = document.Properties.First(p => p.Name == "ID").Value;
                string attachmentEntity = null;
                foreach (string path in GetAttachmentPaths())
                {
                    attachmentEntity = attachmentEntity ?? metadata.Retrieve("DocumentAttachment").Name;
                    entity.Create(new EntityData
                    {
                        EntityName = attachmentEntity,
                        Properties = new[] { GetProperty("DocumentID", documentId), GetProperty("FileName", Path.GetFileName(path)), GetProperty("Attachment", File.ReadAllBytes(path)) }
                    });
                }
                metadata.Close();
                entity.Close();
                task.IsComplete = true;
                task.ErrorMessage = KSActionConstants.SUCCESS;
            }
            catch (Exception ex)
            {
                task.IsComplete = false;
                task.IsErrorOut = true;
                task.ErrorMessage = ex.Message;
                this._logger.Error(this._className, methodName, ex);
            }
            this._logger.ExitMessage(this._className, methodName);
            return task;
        }

        /// <summary>
        /// The document's properties: the mapping's rSynType text is the document type, each other
        /// field with a text goes under its fname, or else its name without the "rSyn" prefix
        /// (rSynSubject gives Subject); a non-empty body is sent as Body.
        /// </summary>
        internal List<PropertyData> GetDocumentProperties(MappingInfo mapping, string body)
        {
            List<PropertyData> properties = new List<PropertyData>();
            foreach (Field field in mapping.Fields.Where(f => !string.IsNullOrEmpty(f.Text)))
            {
                string name = field.Name == "rSynType" ? "DocumentType"
                    : !string.IsNullOrEmpty(field.FName) ? field.FName
                    : field.Name.StartsWith("rSyn") ? field.Name.Substring(4) : field.Name;
                properties.Add(GetProperty(name, field.Text));
            }
            if (!string.IsNullOrEmpty(body))
            {
                properties.Add(GetProperty("Body", body));
            }
            return properties;
        }

        /// <summary>
        /// The package's attachments the action asks for, the way the e-mail module finds them:
        /// reports (Report_ID not 0) under the AttachmentPath folder, files (no report, no webcast)
        /// at the path stored.
        /// </summary>
        private List<string> GetAttachmentPaths()
        {
            List<string> paths = new List<string>();
            if (!this._action.CreateFile.IsFileAppend && !this._action.CreateFile.IsFileOverwrite)
            {
                return paths;
            }
            string attachmentPath = StringUtility.GetFolderWithBackslash(ConfigurationManager.AppSettings["AttachmentPath"]);
            foreach (Attachment attachment in new EmailDAO(this._logger).GetPackageAttachments(this._action.Package_ID).Where(a => !string.IsNullOrEmpty(a.FileName)))
            {
                if (attachment.Report_ID != 0 && this._action.CreateFile.IsFileOverwrite)
                {
                    paths.Add(attachmentPath + attachment.FileName);
                }
                else if (attachment.Report_ID == 0 && attachment.WebcasterId == 0 && this._action.CreateFile.IsFileAppend)
                {
                    paths.Add(attachment.FileName);
                }
            }
            return paths;
        }
    }
}
