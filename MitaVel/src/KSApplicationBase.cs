/*
 * Minimal application or folder entity that adds only a flag telling whether it is a group.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class KSApplicationBase : KSEntity
    {
        public KSApplicationBase() { }

        private bool _isGroup;
        [JsonProperty(PropertyName = "isGroup")]
        public bool IsGroup { get => _isGroup; set => _isGroup = value; }

    }
}
