/*
 * Pairs an application to import with its destination application or folder and the triggers
 * selected for import.
 */
using Newtonsoft.Json;

namespace MitaVel
    {
    // A container to import entity(Folders/PPE) with its Events
    public class KSEventPakApplication : KSEntity
    {
        /// <summary>
        /// By default the import targets a folder, and the application and destination objects
        /// start non-null and empty.
        /// </summary>
        public KSEventPakApplication()
        {
            IsInToFolder = true;
            Application = new KS_Application();
            DestinationAppOrFolder = new KSApplicationBase();
        }
        [JsonProperty(PropertyName = "application")]
        public KS_Application Application { get; set; }
        [JsonProperty(PropertyName = "isInToFolder")]
        public bool IsInToFolder { get; set; }
        [JsonProperty(PropertyName = "destination")]
        public KSApplicationBase DestinationAppOrFolder { get; set; }
        /// <summary>
        /// Serialized as triggerSelected, in the singular, unlike the property name.
        /// </summary>
        [JsonProperty(PropertyName = "triggerSelected")]
        public string TriggersSelected { get; set; }
    }
}
