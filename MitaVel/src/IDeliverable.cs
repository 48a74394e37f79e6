/*
 * Lets Newtonsoft.Json deserialize any deliverable polymorphically. The JsonSubtypes converter
 * reads the DeliverableType property from the JSON and builds the concrete class that a
 * KnownSubType attribute pairs with that value.
 */
using Newtonsoft.Json;
using JsonSubTypes;
using KSEnum;

namespace MitaVel
{
    /// <summary>
    /// A DeliverableTypes value without a KnownSubType line has no class to map to. Adding a
    /// deliverable therefore needs both an enum member and a new attribute here.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "DeliverableType")]
    [JsonSubtypes.KnownSubType(typeof(EmailDeliverable), DeliverableTypes.Email)]
    [JsonSubtypes.KnownSubType(typeof(FileDeliverable), DeliverableTypes.File)]
    [JsonSubtypes.KnownSubType(typeof(WebcastDeliverable), DeliverableTypes.Webcast)]
    [JsonSubtypes.KnownSubType(typeof(SMSDeliverable), DeliverableTypes.SMS)]
    [JsonSubtypes.KnownSubType(typeof(CreateFileDeliverable), DeliverableTypes.CreateFile)]
    [JsonSubtypes.KnownSubType(typeof(SubmitSqlDeliverable), DeliverableTypes.SubmitSQL)]
    [JsonSubtypes.KnownSubType(typeof(RunProgramDeliverable), DeliverableTypes.RunProgram)]
    [JsonSubtypes.KnownSubType(typeof(RunBasicScriptDeliverable), DeliverableTypes.RunBasicScript)]
    [JsonSubtypes.KnownSubType(typeof(ReportDeliverable), DeliverableTypes.Report)]
    [JsonSubtypes.KnownSubType(typeof(WebAPIDeliverable), DeliverableTypes.WebAPI)]
    [JsonSubtypes.KnownSubType(typeof(SynWorkFlowDeliverable), DeliverableTypes.SynWorkFlow)]
    [JsonSubtypes.KnownSubType(typeof(SynDocumentDeliverable), DeliverableTypes.SynDocument)]
    public interface IDeliverable
    {
        /// <summary>
        /// Getter only, so each concrete class fixes its own type, and the converter uses that
        /// value as the discriminator.
        /// </summary>
        DeliverableTypes DeliverableType { get; }
        /// <summary>
        /// Written and read under the camel-case name deliverableOrder.
        /// </summary>
        [JsonProperty("deliverableOrder")]
        int DeliverableOrder { get; set; }
    }
}
