/*
 * Describes a create-file deliverable run by a KSAction: the target path (FileSpec), the text to
 * write (FileData) and whether to append or overwrite. These are serialized to JSON under the keys
 * fileSpec, append, overwrite and content. IsAggregate reports whether the path or the content
 * contains the BEGIN_REPEAT marker.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace MitaVel
{
    /// <summary>
    /// This class is used with a KSAction.  This is one of the deliverables that the 
    /// action will perform when it is run.  
    /// It follows the inheritance structure: IDeliverable ->
    /// </summary>
    public class CreateFileDeliverable : KSEntity, IDeliverable
    {
        /// <summary>
        /// The strings start empty rather than null, so FileSpec and FileData return "" until they
        /// are assigned.
        /// </summary>
        private string _fileSpec = "";
        private bool _append;
        private bool _overwrite;
        private string _content = "";

        /// <summary>
        /// Getter-only with an initializer, so every instance reports CreateFile and the value
        /// cannot be changed after construction.
        /// </summary>
        public DeliverableTypes DeliverableType { get; } = DeliverableTypes.CreateFile;
        /// <summary>
        /// Starts at -1 until a caller assigns an order.
        /// </summary>
        public int DeliverableOrder { get; set; } = -1;

        [JsonProperty("fileSpec")]
        public string FileSpec
        {
            get { return _fileSpec; }
            set { this._fileSpec = value; }
        }

        [JsonProperty("append")]
        public bool IsFileAppend
        {
            get { return _append; }
            set { this._append = value; }
        }

        [JsonProperty("overwrite")]
        public bool IsFileOverwrite
        {
            get { return _overwrite; }
            set { this._overwrite = value; }
        }

        [JsonProperty("content")]
        public string FileData
        {
            get { return _content; }
            set { this._content = value; }
        }
        public int KSAction_Id { get; set; }
        /// <summary>
        /// True when either FileSpec or FileData contains BEGIN_REPEAT, and null or empty values
        /// count as not containing it. For example, FileSpec "out.txt" with FileData holding
        /// BEGIN_REPEAT gives true.
        /// </summary>
        public bool IsAggregate { get {
                if((!string.IsNullOrEmpty(FileSpec) && FileSpec.Contains(BEGIN_REPEAT)) ||  (!string.IsNullOrEmpty(FileData) && FileData.Contains(BEGIN_REPEAT)))
                    return true;
                return false;
            } }
    }
}
