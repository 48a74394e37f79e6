/*
 * Models one column of a query or report as a JSON-serializable entity that holds its data type,
 * uniqueness, aggregation style and sort order, each exposed through several string or entity
 * views of one underlying value. The six type flags are the only store behind TypeDB: its setter
 * raises flags from a numeric code and its getter picks one code back from them by priority. All
 * style views read and write the single private _style field, and SortType and SortTypeSet both go
 * through SortTypeEnum, so writing through any view changes what the others return. TableName is
 * recomputed from Name on each read, and getDefaultDBValue turns a type name into a default value
 * string.
 */
namespace MitaVel
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines the <see cref="ColumnDefinition" />.
    /// </summary>
    /// <seealso cref="MitaVel.KSEntity" />
    public class ColumnDefinition : KSEntity
    {
        /// <summary>
        /// The six type flags are independent booleans read from JSON under these camelCase names;
        /// TypeDB derives its code from them, and its setter only ever sets them to true.
        /// </summary>
        [JsonProperty("isDateTime")]
        public bool IsDateTime { get; set; }

        [JsonProperty("isFloat")]
        public bool IsFloat { get; set; }

        [JsonProperty("isInt")]
        public bool IsInt { get; set; }

        [JsonProperty("isNumeric")]
        public bool IsNumeric { get; set; }

        [JsonProperty("isString")]
        public bool IsString { get; set; }

        [JsonProperty("isStringClob")]
        public bool IsStringClob { get; set; }

        [JsonProperty("providerDbType")]
        public int ProviderDbType { get; set; }

        public int TriggerID { get; set; }

        public string TriggerDescription { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Unique.
        /// </summary>
        public bool Unique { get; set; }

        /// <summary>
        /// Gets or sets the UniqueDB.
        /// </summary>
        public string UniqueDB
        {
            // In this string form, Unique is written as "-1" for true and "0" for false.
            get { return this.Unique ? "-1" : "0"; }
            set
            {
                // A null value leaves Unique unchanged, while any other string that is not exactly
                // "-1", such as "1" or "true", sets it to false.
                if (value == null)
                    return;

                this.Unique = value.Equals("-1");
            }
        }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the TypeDB.
        /// </summary>
        public string TypeDB
        {
            get
            {
                // The checks run in a fixed order so that one code comes back even when several
                // flags are set: date-time wins over everything, then integer, then float, then
                // text, and the two numeric branches also need IsNumeric.
                if (this.IsDateTime) return "11";

                if (this.IsInt && this.IsNumeric) return "2";

                if (this.IsFloat && this.IsNumeric) return "3";

                if (this.IsString || this.IsStringClob) return "12";

                return "0";
            }
            set
            {
                // Each recognised code sets flags to true and never clears any, so assignments add
                // up: setting "2" and then "12" leaves IsInt and IsNumeric on, and the getter
                // still returns "2". Codes not listed here, and null, change nothing.
                switch (value)
                {
                    // Every code in this group marks the column as text, so after setting "1", for
                    // example, the getter reports "12".
                    case "-11":
                    case "-10":
                    case "-9":
                    case "-8":
                    case "-1":
                    case "1":
                    case "12":
                        {
                            this.IsString = true;
                            break;
                        }

                    // Every code in this group marks an integer column, which the getter reads
                    // back as "2".
                    case "-7":
                    case "-6":
                    case "-5":
                    case "-2":
                    case "2":
                    case "4":
                    case "5":
                        {
                            this.IsNumeric = true;
                            this.IsInt = true;
                            break;
                        }

                    // Every code in this group marks a numeric float column, which the getter
                    // reads back as "3".
                    case "3":
                    case "7":
                    case "8":
                        {
                            this.IsFloat = true;
                            this.IsNumeric = true;
                            break;
                        }

                    // Code "6" sets IsFloat without IsNumeric, so the getter's float branch does
                    // not match and, with no other flag set, it returns "0".
                    case "6":
                        {
                            this.IsFloat = true;
                            break;
                        }

                    // Every code in this group marks a date-time column, which the getter reads
                    // back as "11".
                    case "9":
                    case "10":
                    case "11":
                        {
                            this.IsDateTime = true;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Gets or sets the Alias.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Aggregation applied to the column; each string and entity view below converts to and
        /// from these members.
        /// </summary>
        public enum Styles
        {
            Normal = 78,
            Summarize = 83,
            Average = 65,
            Maximum = 88,
            Minimum = 77,
            Count = 67
        }

        /// <summary>
        /// Gets or sets the Style.
        /// </summary>
        public Styles StyleEnum
        {
            get
            {
                return _style;
            }
            set
            {
                this._style = value;
            }
        }

        /// <summary>
        /// Shared backing field for StyleEnum, Style, StyleDB, StyleForDisplay and ColumnStyle.
        /// Until one of them is written it holds the enum default 0, which matches no member, so
        /// Style returns "0", StyleDB returns "N", StyleForDisplay returns an empty string and
        /// ColumnStyle returns the Normal entity.
        /// </summary>
        private Styles _style;

        public string Style
        {
            // Returns the member name, such as "Summarize", which the setter below accepts back in
            // any letter case.
            get { return _style.ToString(); }
            set
            {
                // Null or empty input keeps the current style rather than resetting it to Normal.
                if (string.IsNullOrEmpty(value)) return;

                // Matching ignores letter case and accepts either one letter or the full name;
                // Maximum takes "x" and Minimum takes "m".
                switch (value.ToLower())
                {
                    case "n":
                    case "normal":
                        _style = Styles.Normal;
                        break;

                    case "s":
                    case "summarize":
                        _style = Styles.Summarize;
                        break;

                    case "a":
                    case "average":
                        _style = Styles.Average;
                        break;

                    case "x":
                    case "maximum":
                        _style = Styles.Maximum;
                        break;

                    case "m":
                    case "minimum":
                        _style = Styles.Minimum;
                        break;

                    case "c":
                    case "count":
                        _style = Styles.Count;
                        break;

                    // Any other non-empty text, such as "sum", resets the style to Normal.
                    default:
                        _style = Styles.Normal;
                        break;
                }
            }
        }

        public string StyleDB
        {
            get
            {
                // Produces the upper-case letter that this property's setter reads back; for
                // example, Styles.Count gives "C".
                switch (_style)
                {
                    case Styles.Normal:
                        {
                            return "N";
                        }

                    case Styles.Average:
                        {
                            return "A";
                        }

                    case Styles.Maximum:
                        {
                            return "X";
                        }

                    case Styles.Minimum:
                        {
                            return "M";
                        }

                    case Styles.Summarize:
                        {
                            return "S";
                        }
                    case Styles.Count:
                        {
                            return "C";
                        }
                    // Reached only when _style holds a value that is not a member, such as the
                    // initial 0.
                    default:
                        return "N";
                }
            }

            set
            {
                // Accepts exactly the same inputs as the Style setter, so either property can take
                // a letter code or a full name.
                if (string.IsNullOrEmpty(value)) return;

                switch (value.ToLower())
                {
                    case "n":
                    case "normal":
                        _style = Styles.Normal;
                        break;

                    case "s":
                    case "summarize":
                        _style = Styles.Summarize;
                        break;

                    case "a":
                    case "average":
                        _style = Styles.Average;
                        break;

                    case "x":
                    case "maximum":
                        _style = Styles.Maximum;
                        break;

                    case "m":
                    case "minimum":
                        _style = Styles.Minimum;
                        break;

                    case "c":
                    case "count":
                        _style = Styles.Count;
                        break;

                    default:
                        _style = Styles.Normal;
                        break;
                }
            }
        }

        public string StyleForDisplay
        {
            get
            {
                // For the named members this gives the same text as Style.
                switch (_style)
                {
                    case Styles.Normal:
                        return "Normal";

                    case Styles.Average:
                        return "Average";

                    case Styles.Maximum:
                        return "Maximum";

                    case Styles.Minimum:
                        return "Minimum";

                    case Styles.Summarize:
                        return "Summarize";

                    case Styles.Count:
                        return "Count";

                    // An unset style (0) gives an empty string here, whereas StyleDB and
                    // ColumnStyle fall back to Normal.
                    default:
                        return "";
                }
            }
            set
            {
                // Only the six full names are recognised after trimming and lower-casing; single
                // letters and other text leave the style unchanged, whereas the Style setter
                // resets unknown text to Normal.
                switch (value.Trim().ToLower())
                {
                    case "normal":
                        {
                            this._style = Styles.Normal;

                            break;
                        }

                    case "summarize":
                        {
                            this._style = Styles.Summarize;

                            break;
                        }

                    case "average":
                        {
                            this._style = Styles.Average;

                            break;
                        }

                    case "maximum":
                        {
                            this._style = Styles.Maximum;

                            break;
                        }

                    case "minimum":
                        {
                            this._style = Styles.Minimum;

                            break;
                        }

                    case "count":
                        {
                            this._style = Styles.Count;

                            break;
                        }
                }
            }
        }

        public KSEntity ColumnStyle
        {
            get
            {
                // Builds a new entity on every read, numbering the styles 1 to 6 in the order
                // Normal, Summarize, Average, Maximum, Minimum, Count; changing the returned
                // object does not change _style.
                switch (_style)
                {
                    case Styles.Normal:
                        return new KSEntity() { Id = 1, Text = "Normal", Items = null };

                    case Styles.Summarize:
                        return new KSEntity() { Id = 2, Text = "Summarize", Items = null };

                    case Styles.Average:
                        return new KSEntity() { Id = 3, Text = "Average", Items = null };

                    case Styles.Maximum:
                        return new KSEntity() { Id = 4, Text = "Maximum", Items = null };

                    case Styles.Minimum:
                        return new KSEntity() { Id = 5, Text = "Minimum", Items = null };

                    case Styles.Count:
                        return new KSEntity() { Id = 6, Text = "Count", Items = null };

                    default:
                        return new KSEntity() { Id = 1, Text = "Normal", Items = null };
                }
            }
            set
            {
                // A null entity leaves the style unchanged.
                if (value == null)
                    return;

                // Only Text is compared, with exact case and no trimming; Id and Items are
                // ignored, and unrecognised text leaves the style unchanged.
                switch (value.Text)
                {
                    case "Normal":
                        {
                            this._style = Styles.Normal;

                            break;
                        }

                    case "Summarize":
                        {
                            this._style = Styles.Summarize;

                            break;
                        }

                    case "Average":
                        {
                            this._style = Styles.Average;

                            break;
                        }

                    case "Maximum":
                        {
                            this._style = Styles.Maximum;

                            break;
                        }

                    case "Minimum":
                        {
                            this._style = Styles.Minimum;

                            break;
                        }

                    case "Count":
                        {
                            this._style = Styles.Count;

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Single store for sort order, read through SortType and written as text through
        /// SortTypeSet; until set it holds the enum's default value.
        /// </summary>
        public SortColumn.SortTypes SortTypeEnum { get; set; }
        public KSEntity SortType
        {
            get
            {
                // Creates a new entity on each read with Id 0 for None, 1 for Ascending and 2 for
                // Descending; any other enum value is reported as None.
                switch (this.SortTypeEnum)
                {
                    case SortColumn.SortTypes.None:
                        return new KSEntity() { Id = 0, Text = "None", Items = null };

                    case SortColumn.SortTypes.Ascending:
                        return new KSEntity() { Id = 1, Text = "Ascending", Items = null };

                    case SortColumn.SortTypes.Descending:
                        return new KSEntity() { Id = 2, Text = "Descending", Items = null };

                    default:
                        return new KSEntity() { Id = 0, Text = "None", Items = null };
                }
            }
        }

        public string SortTypeSet
        {
            set
            {
                // Surrounding spaces and letter case are ignored, and any word other than none,
                // ascending or descending leaves SortTypeEnum unchanged.
                switch (value.Trim().ToLower())
                {
                    case "none":
                        {
                            this.SortTypeEnum = SortColumn.SortTypes.None;

                            break;
                        }

                    case "ascending":
                        {
                            this.SortTypeEnum = SortColumn.SortTypes.Ascending;

                            break;
                        }

                    case "descending":
                        {
                            this.SortTypeEnum = SortColumn.SortTypes.Descending;

                            break;
                        }
                }
            }
        }

        private string _dbFieldType;

        /// <summary>
        /// Gets or sets the the DBFieldType.
        /// </summary>
        public string DbFieldType
        {
            get
            {
                return this._dbFieldType;
            }

            set
            {
                this._dbFieldType = value;
            }
        }

        /// <summary>
        /// DBFieldLength
        /// </summary>
        private int? _dbFieldLength;

        /// <summary>
        /// Gets or sets the the DBFieldLength.
        /// </summary>
        public int? DbFieldLength
        {
            get
            {
                return this._dbFieldLength;
            }

            set
            {
                this._dbFieldLength = value;
            }
        }

        /// <summary>
        /// Gets the TableName.
        /// </summary>
        public string TableName
        {
            get
            {
                // Derived from Name on each read; a null or empty Name gives an empty string.
                if (string.IsNullOrEmpty(this.Name))
                {
                    return string.Empty;
                }

                int firstDot = this.Name.IndexOf('.');
                // Despite its name, lastDot holds the position of the second dot; when firstDot is
                // -1 this search starts at 0 and also finds nothing.
                int lastDot = this.Name.IndexOf('.', firstDot + 1);
                // With two or more dots, the text before the second dot is returned:
                // "db.orders.total" gives "db.orders", and "a.b.c.d" gives "a.b".
                if (lastDot != -1 && lastDot > firstDot)
                {
                    return this.Name.Substring(0, lastDot);
                }

                // With exactly one dot, the text before it is returned, so "orders.total" gives
                // "orders".
                if (firstDot != -1)
                {
                    return this.Name.Substring(0, firstDot);
                }

                // A name without any dot has no table part.
                return string.Empty;
            }
        }

        /// <summary>
        /// Table is stored on its own and is not kept in step with TableName.
        /// </summary>
        public string Table { get; set; }

        /// <summary>
        /// Maps a type name, matched exactly and with case, as in "Int32" or "DateTime", to a
        /// default value string; every other name, including null, gives an empty string.
        /// </summary>
        public string getDefaultDBValue(string dataType)
        {
            string result = string.Empty;

            switch (dataType)
            {
                case "DateTime":
                    {
                        // The fixed DateTime is formatted with ToString, so the exact text depends
                        // on the current culture.
                        result = new System.DateTime(1970, 1, 1).ToString();
                        break;
                    }
                // Every listed numeric type name, signed or unsigned, integer or floating, shares
                // the value "-1".
                case "Byte":
                case "Decimal":
                case "Double":
                case "Int16":
                case "Int32":
                case "Int64":
                case "SByte":
                case "Single":
                case "UInt16":
                case "UInt32":
                case "UInt64":
                    {
                        result = "-1";
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return result;
        }
    }
}
