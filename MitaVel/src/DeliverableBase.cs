/*
 * Shared base for deliverables that point at a target and carry lists of details and parameters.
 * Subclasses set TargetType and add their own fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MitaVel
{
    public abstract class DeliverableBase : KSEntity
    {
        /// <summary>
        /// Both lists start empty and non-null, so subclasses and callers can add items without
        /// null checks.
        /// </summary>
        public DeliverableBase()
        {
            Details = new List<DeliverableDetail>();
            Parameters = new List<DeliverableParameter>();
        }

        [JsonProperty(PropertyName = "deliverableId")]
        public int DeliverableId { get; set; }

        [JsonProperty(PropertyName = "sqlAlertId")]
        public int SqlAlertId { get; set; }

        [JsonProperty(PropertyName = "sequence")]
        public int Sequence { get; set; }

        [JsonProperty(PropertyName = "targetType")]
        public string TargetType { get; set; }

        [JsonProperty(PropertyName = "targetId")]
        public int TargetId { get; set; }

        public List<DeliverableDetail> Details { get; set; }
        public List<DeliverableParameter> Parameters { get; set; }
    }
}
