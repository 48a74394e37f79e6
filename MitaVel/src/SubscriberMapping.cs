/*
 * Describes how columns from a user query map onto fixed subscriber fields, kept both as a list of
 * MappingColumn objects and as a flat text form for storage. MappingTextDB's getter joins the
 * current columns into key=value pairs separated by the \x01 character, and its setter rebuilds
 * the list from such text using a fixed table of fourteen known keys. Query and Columns are
 * created in the constructor so both are non-null until replaced.
 */
namespace MitaVel { 
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Newtonsoft.Json;


    public class SubscriberMapping : KSEntity {
        private Query _query;

        private List<MappingColumn> _columns;

        private bool _active;

        private String _mappingTextDB = string.Empty;

        private String _notes = string.Empty;

        /// <summary>
        /// Starts as 'S'; nothing in this class reads or checks the value.
        /// </summary>
        private char _mappingType = 'S';

        public SubscriberMapping() {
            this._query = new Query();
            this._columns = new List<MappingColumn>();

        }
        [JsonProperty("query")]
        public Query Query {
            get => _query;
            set => _query = value;
        }

        [JsonProperty("columns")]
        public List<MappingColumn> Columns {
            get => _columns;
            set => _columns = value;
        }

        [JsonProperty("active")]
        public bool Active {
            get => _active;
            set => _active = value;
        }

        /// <summary>
        /// Rebuilt from _columns on every read, so the backing field only mirrors the last result;
        /// an empty list yields an empty string.
        /// </summary>
        public string MappingTextDB {
            get {
                try {
                    StringBuilder sb = new StringBuilder();
                    var j = 0;
                    foreach (MappingColumn mc in _columns) {
                        // Each pair is UserColumn, '=', then the linked field's Text, and a \x01
                        // follows each pair, so columns name→A and phone→B give
                        // "name=A\x01phone=B\x01".
                        sb.Append(mc.UserColumn + "=" + mc.LinkedToDBField.Text);
                        if (j < _columns.Count) {
                            sb.Append('\x01');
                        }
                    }
                    _mappingTextDB = sb.ToString();
                } catch (Exception ex) { throw ex; }

                return (_mappingTextDB);
            }
            set {
                this._mappingTextDB = value;
                // Null or empty text is stored but leaves Columns unchanged; any other text
                // replaces the whole list, even when no key is recognized.
                if (this._mappingTextDB != string.Empty && this._mappingTextDB != null) {
                    try {
                        String[] elements = _mappingTextDB.Split('\x01');
                        if (elements.Length == 0) {
                            return;
                        }
                        _columns = new List<MappingColumn>();
                        foreach (String s in elements) {
                            // A segment is used only when it splits into exactly two parts, so an
                            // empty segment, such as the one after a final \x01, or a value
                            // containing '=' is dropped.
                            String[] element = s.Split('=');
                            if (element.Length == 2) {
                                var key = element[0];
                                var val = element[1];
                                // Keys match case-sensitively; each known key gets a fixed label
                                // and an Id from 1 to 14 in this order, while LinkedToDBField.Id
                                // is always 1 and only its Text carries the stored value. For
                                // example "phone=Tel" becomes Id 6, SubscriberField "Phone
                                // Number", linked Text "Tel".
                                switch (key) {
                                    case "name":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Subscriber Name", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "name", Id = 1 });
                                        break;

                                    case "last":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Last Name", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "last", Id = 2 });
                                        break;

                                    case "first":
                                        _columns.Add(new MappingColumn() { SubscriberField = "First Name", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "first", Id = 3 });
                                        break;

                                    case "title":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Title", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "title", Id = 4 });
                                        break;

                                    case "company":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Company Name", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "company", Id = 5 });
                                        break;

                                    case "phone":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Phone Number", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "phone", Id = 6 });
                                        break;

                                    case "computername":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Computer Name", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "computername", Id = 7 });
                                        break;

                                    case "ipaddress":
                                        _columns.Add(new MappingColumn() { SubscriberField = "IP Address", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "ipaddress", Id = 8 });
                                        break;

                                    case "email1":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Email Address 1", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "email1", Id = 9 });
                                        break;

                                    case "email2":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Email Address 2", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "email2", Id = 10 });
                                        break;

                                    case "web1":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Webcast Name 1", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "web1", Id = 11 });
                                        break;
                                    case "web2":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Webcast Name 2", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "web2", Id = 12 });
                                        break;

                                    case "copy1":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Copy Location 1", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "copy1", Id = 13 });
                                        break;

                                    case "copy2":
                                        _columns.Add(new MappingColumn() { SubscriberField = "Copy Location 2", LinkedToDBField = new KSEntity() { Id = 1, Text = val }, UserColumn = "copy2", Id = 14 });
                                        break;

                                    // Unknown keys such as "fax" are skipped without error, and
                                    // each repeat of a known key adds another column.
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { throw ex; }
                }
            }
        }

        public String Notes {
            get => _notes;
            set => _notes = value;
        }

        public Char MappingType {
            get => _mappingType;
            set => _mappingType = value;
        }

        public String UserGroupName { get; set; }

        public Int32 OutlineId { get; set; }
    }
}
