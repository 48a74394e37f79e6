namespace MitaVel
{
    /// <summary>
    /// Defines the <see cref="QueryParameter" />
    /// </summary>
    public class QueryParameter : KSEntity
    {
        /// <summary>
        /// Defines the _name
        /// </summary>
        private string _name;

        /// <summary>
        /// Defines the _value
        /// </summary>
        private string _value;

        /// <summary>
        /// Defines the _sequence
        /// </summary>
        private int _sequence;

        /// <summary>
        /// Defines the _andOr
        /// </summary>
        private bool _andOr;

        /// <summary>
        /// Defines the _prompt
        /// </summary>
        private string _prompt;

        /// <summary>
        /// Defines the _dataType
        /// </summary>
        private int _dataType;

        /// <summary>
        /// Gets the QualifiedName
        /// </summary>
        public string QualifiedName
        {
            // QualifiedName is the placeholder token for this parameter. Name and Sequence are
            // joined with no separator; for example, Name "City" with Sequence 2 gives
            // "!!City2!!". A null Name formats as empty, giving "!!2!!".
            get
            {
                return string.Format("!!{0}{1}!!", this.Name, this.Sequence);
            }
        }

        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// Gets or sets the Value
        /// </summary>
        public string Value
        {
            get
            {
                return this._value;
            }

            set
            {
                this._value = value;
            }
        }

        /// <summary>
        /// Gets or sets the Sequence
        /// </summary>
        public int Sequence
        {
            get
            {
                return this._sequence;
            }

            set
            {
                this._sequence = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether AndOr
        /// </summary>
        public bool AndOr
        {
            get
            {
                return this._andOr;
            }

            set
            {
                this._andOr = value;
            }
        }

        /// <summary>
        /// Gets or sets the Prompt
        /// </summary>
        public string Prompt
        {
            get
            {
                return this._prompt;
            }

            set
            {
                this._prompt = value;
            }
        }

        /// <summary>
        /// Gets or sets the DataType
        /// </summary>
        public int DataType
        {
            get
            {
                return this._dataType;
            }

            set
            {
                this._dataType = value;
            }
        }
    }
}
