/*
 * Holds one row of a subscriber field mapping: a subscriber-side label, the user column key and a
 * KSEntity naming the linked database field, serialized to JSON under camel-case names.
 * SubscriberMapping builds these from its delimited text form and flattens them back into it.
 */
namespace MitaVel {
    using Newtonsoft.Json;


    public class MappingColumn {

        /// <summary>
        /// Starts at -1 until assigned; SubscriberMapping's parser sets a fixed value from 1 to 14
        /// for each known key.
        /// </summary>
        private int id = -1;

        private string _subscriberField = string.Empty;

        private KSEntity _linkedToDBField;

        private string _userColumn = string.Empty;

        public MappingColumn() {
            // Created here so LinkedToDBField is non-null by default, since
            // SubscriberMapping.MappingTextDB reads its Text without a null check.
            _linkedToDBField = new KSEntity();
        }
        [JsonProperty("id")]
        public int Id {
            get {
                return id;
            }
            set {
                id = value;
            }
        }

        [JsonProperty("subscriberField")]
        public string SubscriberField {
            get {
                return this._subscriberField;
            }
            set {
                this._subscriberField = value;
            }
        }

        [JsonProperty("linkedToDBField")]
        public KSEntity LinkedToDBField {
            get {
                return this._linkedToDBField;
            }
            set {
                this._linkedToDBField = value;
            }
        }

        [JsonProperty("userColumn")]
        public string UserColumn {
            get {
                return this._userColumn;
            }
            set {
                this._userColumn = value;
            }
        }
    }
}
