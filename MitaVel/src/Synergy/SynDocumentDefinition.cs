/*
 * Extends SynWorkflowDefinition with a document type description, a body and two attachment flags,
 * and bases IsAggregate on Body instead of SynParam.SynXML.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace MitaVel.Synergy
{
    public class SynDocumentDefinition:SynWorkflowDefinition
    {
         [JsonProperty(propertyName: "documentTypeDes")]
         public  string DocumentTypeDescription { get; set; }

        [JsonProperty(propertyName: "rSynBody")]
        public string Body { get; set; }
                
        [JsonProperty(propertyName: "synDocReports")]
        public bool UseReportAsAttachment { get; set; }

        [JsonProperty(propertyName: "synDocFiles")]
        public bool UseFileAsAttachment { get; set; }

        /// <summary>
        /// True only when Body is non-empty and contains BEGIN_REPEAT or KS_BEGIN_REPEAT_HTML_TAG;
        /// SynParam is not consulted, so markers in its XML alone leave a document definition
        /// non-aggregate.
        /// </summary>
        public override bool IsAggregate => !string.IsNullOrEmpty(Body) && (Body.Contains(BEGIN_REPEAT) || Body.Contains(KS_BEGIN_REPEAT_HTML_TAG));
    }
}
