/*
 * File deliverable that holds a list of file definitions. The constructor assigns an empty list,
 * so Files stays non-null until a caller replaces it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace MitaVel
{
    /// <summary>
    /// Represent the File deliverable entity
    /// </summary>
    public class FileDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.File;
        public int DeliverableOrder { get; set; } = -1;

        public FileDeliverable()
        {
            Files = new List<FileDefinition>();
        }

        private List<FileDefinition> _files;

        [JsonProperty(PropertyName = "files")]
        public List<FileDefinition> Files
        {
            get { return _files; }
            set { _files = value; }
        }
    }
}
