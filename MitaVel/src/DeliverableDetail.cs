/*
 * Holds one typed value that belongs to a section of a deliverable.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class DeliverableDetail : KSEntity
    {
        [JsonProperty(PropertyName = "deliverableId")]
        public int DeliverableId { get; set; }

        /// <summary>
        /// Without a string enum converter, Newtonsoft.Json writes this enum as its integer value.
        /// </summary>
        [JsonProperty(PropertyName = "sectionId")]
        public SectionIdEnum SectionId { get; set; }

        [JsonProperty(PropertyName = "dataType")]
        public int DataType { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
