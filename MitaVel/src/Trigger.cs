/*
 * Base class for event triggers; JsonSubtypes deserializes it polymorphically based on its Type
 * value.
 */
using Newtonsoft.Json;
using JsonSubTypes;
namespace MitaVel
{
    /// <summary>
    /// A Type of QueryDefinitions yields EventQueryLink, WebAPI yields EventWebApiLink and Scripts
    /// yields EventScriptLink.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "Type")]
    [JsonSubtypes.KnownSubType(typeof(EventQueryLink), KSEntity.EntityTypes.QueryDefinitions)]
    [JsonSubtypes.KnownSubType(typeof(EventWebApiLink), KSEntity.EntityTypes.WebAPI)]
    [JsonSubtypes.KnownSubType(typeof(EventScriptLink), KSEntity.EntityTypes.Scripts)]
    public class Trigger : KSEntity
    {
        public EntityTypes Type { get; set; }
        public int Sequence { get; set; } = 0;
        public bool UniqueColumnSelected { get; set; } = false;
    }
}
