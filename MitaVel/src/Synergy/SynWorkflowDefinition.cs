/*
 * A KSEntity workflow definition carrying an SQL statement, a field mapping and a SynParam, with
 * IsAggregate reporting whether the parameter XML holds a repeat marker.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace MitaVel.Synergy
{
    public class SynWorkflowDefinition : KSEntity
    {
        public string sqlStatement { get; set; }
        public MappingInfo MappingInfo { get; set; }
        public SynParam SynParam { get; set; }
       
        public virtual bool IsAggregate 
        {
            get 
            {
                bool ret = false;
                // False when SynParam is null or its SynXML is null, empty or whitespace;
                // otherwise true only if SynXML contains BEGIN_REPEAT or KS_BEGIN_REPEAT_HTML_TAG,
                // compared case-sensitively.
                if (this.SynParam!=null && !string.IsNullOrWhiteSpace(this.SynParam.SynXML))
                {
                   if (this.SynParam.SynXML.Contains(BEGIN_REPEAT) || this.SynParam.SynXML.Contains(KS_BEGIN_REPEAT_HTML_TAG))
                   {
                       ret = true;
                   }
                }
                return ret;
            } 
        }
    }
}
