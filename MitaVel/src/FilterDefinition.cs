using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarbeTec;
using KSEnum;

namespace MitaVel
{
    /// <summary>
    /// Values are stored as enums and a bool, and each string-typed property is a view that
    /// converts to or from them, so several properties can change the same field.
    /// </summary>
    public class FilterDefinition
    {
        /// <summary>
        /// Stays -1 until a caller assigns Id; neither constructor sets it, and ToStringDB does not
        /// write it.
        /// </summary>
        private int _id = -1;
        private string _column;
        private bool _isOrNot;
        private string _compareValue;
        private string _prompt;
        /// <summary>
        /// CompareValueForSQL indexes this list, using one entry per placeholder in order; only the
        /// parameterless constructor creates it, so after the six-argument constructor it stays
        /// null until assigned.
        /// </summary>
        private List<int> _paramSequenceNumberList;
        private string _table;
        /// <summary>
        /// A never-assigned value is 0, which no Operators member uses because each member is a
        /// character code; the default branches in the display and DB getters handle that case.
        /// </summary>
        private Operators _compareOperator;
        private DataTypes _dataType;
        private DataTypes _rawDataType;
        /// <summary>
        /// Starts at 0, which matches neither 'A' nor 'O', so AndOrDB reads "" and AndOrDisplay
        /// falls back to And until a value is set.
        /// </summary>
        private AndOrTypes _andOr;

        /// <summary>
        /// says how the conditions are put together
        /// </summary>
        public enum AndOrTypes
        {
            /// <summary>
            /// The underlying values are the same characters that AndOrDB writes, 'A' and 'O'.
            /// </summary>
            And = 'A',
            Or = 'O'
        }

        /// <summary>
        /// says which type of comparison is used for our filter
        /// </summary>
        public enum Operators
        {
            /// <summary>
            /// Each member's underlying value is the same character that CompareOperatorDB stores,
            /// e.g. LessThanOrEqual is 'D'.
            /// </summary>
            EqualTo = '=',
            OneOf = '1',
            LessThan = '<',
            GreaterThan = '>',
            LessThanOrEqual = 'D',
            GreaterThanEqual = 'U',
            Between = 'B',
            StartsWith = 'S',
            Like = 'L',
            /// <summary>
            /// '0' is the character zero, not numeric 0; the DB setter also falls back to this
            /// member for any code it does not know.
            /// </summary>
            Null = '0',
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterDefinition" /> class.
        /// </summary>
        public FilterDefinition()
        {
            // Sets the string fields to empty and creates the parameter list; the operator, both
            // data types, AndOr, Table and Id keep their field defaults.
            _column = "";
            _isOrNot = false;
            _compareValue = "";
            _prompt = "";
            _paramSequenceNumberList = new List<int>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterDefinition" /> class.
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="invert">if set to <c>true</c> [invert].</param>
        /// <param name="compareOperator">The compare operator.</param>
        /// <param name="compareValue">The compare value.</param>
        /// <param name="type">The type.</param>
        /// <param name="prompt">The prompt.</param>
        public FilterDefinition(
            string column,
            bool invert,
            string compareOperator,
            string compareValue,
            string type,
            string prompt)
        {
            _column = column;
            _isOrNot = invert;
            // Goes through the code parser, so a null or unknown code yields Operators.Null and
            // "-" yields EqualTo.
            CompareOperatorDB = compareOperator;
            _compareValue = compareValue;
            // A null or empty type leaves the data type at its default, and an unknown code
            // becomes Char.
            DataTypeDB = type;
            _prompt = prompt;
        }

        /// <summary>
        /// instance variable for the column
        /// </summary>
        public string Column
        {
            // Written into SQL as given and also used inside the !!column+number!! tokens that
            // replace placeholders.
            set { _column = value; }
            get { return _column; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FilterDefinition" /> is invert.
        /// </summary>
        /// <value>
        ///   <c>true</c> if invert; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsOrNot
        {
            get { return _isOrNot; }
            set { _isOrNot = value; }
        }

        

        /// <summary>
        /// Gets the is or isnot display.
        /// </summary>
        /// <value>
        /// The is or isnot display.
        /// </value>
        public KSEntity IsOrIsnotDisplay
        {
            get
            {
                // False maps to Id 2 "is not" and true to Id 1 "is", which mirrors GetSQL writing
                // the negated operator when IsOrNot is false.
                if (!_isOrNot)
                {
                    return new KSEntity()
                    {
                        Id = 2,
                        Text = "is not",
                        Items = null
                    };
                }
                else
                {
                    return new KSEntity()
                    {
                        Id = 1,
                        Text = "is",
                        Items = null
                    };
                }
                
            }
        }

        /// <summary>
        /// Sets the is or isnot.
        /// </summary>
        /// <value>
        /// The is or isnot.
        /// </value>
        public String IsOrIsnotSet
        {
            set
            {
                // Null is ignored; otherwise only the exact, case-sensitive text "is" sets true,
                // so "Is" or "is not" both give false.
                if (value == null) return;

                _isOrNot = value.Equals("is");
            }
        }

        /// <summary>
        /// Gets or sets the is or not Database Value
        /// </summary>
        /// <value>
        /// The is or not Database Value
        /// </value>
        public string IsOrNotDB
        {
            get
            {
                if (_isOrNot)
                {
                    // True is stored as "I" and false as "N".
                    return "I";
                }

                return "N";
            }

            set
            {
                // Only an exact "I" means true; "N", lowercase "i", empty and null all give false.
                _isOrNot = value == "I"; 
            }
        }

        /// <summary>
        /// says which type of comparison is used for our filter
        /// </summary>
        public Operators CompareOperator
        {
            set { _compareOperator = value; }
            get { return _compareOperator; }
        }
        /// <summary>
        /// instance variable return KSEntity
        /// </summary>
        public KSEntity CompareOperatorDisplay
        {
            get
            {
                // Ids run 1 to 10 in picker order and differ from the enum's character codes; the
                // Text values are the same phrases CompareOperatorSet matches, so a Text taken
                // from here sets the same operator again.
                switch (_compareOperator)
                {
                    case FilterDefinition.Operators.EqualTo:
                        return new KSEntity()
                        {
                            Id = 1,
                            Text = "equal to",
                            Items = null
                        };
                    case FilterDefinition.Operators.Between:
                        return new KSEntity()
                        {
                            Id = 2,
                            Text = "between",
                            Items = null
                        };
                    case FilterDefinition.Operators.GreaterThan:
                        return new KSEntity()
                        {
                            Id = 3,
                            Text = "greater than",
                            Items = null
                        };
                    case FilterDefinition.Operators.GreaterThanEqual:
                        return new KSEntity()
                        {
                            Id = 4,
                            Text = "greater than or equal to",
                            Items = null
                        };
                    case FilterDefinition.Operators.LessThan:
                        return new KSEntity()
                        {
                            Id = 5,
                            Text = "less than",
                            Items = null
                        };
                    case FilterDefinition.Operators.LessThanOrEqual:
                        return new KSEntity()
                        {
                            Id = 6,
                            Text = "less than or equal to",
                            Items = null
                        };
                    case FilterDefinition.Operators.Like:
                        return new KSEntity()
                        {
                            Id = 7,
                            Text = "like",
                            Items = null
                        };
                    case FilterDefinition.Operators.Null:
                        return new KSEntity()
                        {
                            Id = 8,
                            Text = "null",
                            Items = null
                        };
                    case FilterDefinition.Operators.OneOf:
                        return new KSEntity()
                        {
                            Id = 9,
                            Text = "one of",
                            Items = null
                        };
                    case FilterDefinition.Operators.StartsWith:
                        return new KSEntity()
                        {
                            Id = 10,
                            Text = "starting with",
                            Items = null
                        };
                    // Reached for the unset value 0, which is shown as equal to.
                    default:
                       return new KSEntity()
                        {
                            Id = 1,
                            Text = "equal to",
                            Items = null
                        };
                }
            }
        }

        /// <summary>
        /// Sets the compare operator.
        /// </summary>
        /// <value>
        /// The compare operator.
        /// </value>
        public string CompareOperatorSet
        {
            set
            {
                // The text is trimmed and lowercased before matching, so " Equal To " selects
                // EqualTo, and text that matches no case leaves the operator as it was; value must
                // not be null because Trim is called on it directly.
                string checkValue = value.Trim().ToLower();
                switch (checkValue)
                {
                    case "equal to":
                        _compareOperator = FilterDefinition.Operators.EqualTo;
                        break;
                    case "between":
                        _compareOperator = FilterDefinition.Operators.Between;
                        break;
                    case "greater than":
                        _compareOperator = FilterDefinition.Operators.GreaterThan;
                        break;
                    case "greater than or equal to":
                        _compareOperator = FilterDefinition.Operators.GreaterThanEqual;
                        break;
                    case "less than":
                        _compareOperator = FilterDefinition.Operators.LessThan;
                        break;
                    case "less than or equal to":
                        _compareOperator = FilterDefinition.Operators.LessThanOrEqual;
                        break;
                    case "like":
                        _compareOperator = FilterDefinition.Operators.Like;
                        break;
                    case "null":
                        _compareOperator = FilterDefinition.Operators.Null;
                        break;
                    case "one of":
                        _compareOperator = FilterDefinition.Operators.OneOf;
                        break;
                    case "starting with":
                        _compareOperator = FilterDefinition.Operators.StartsWith;
                        break;
                }
            }
        }

        /// <summary>
        /// instance variable return database value
        /// </summary>
        public string CompareOperatorDB
        {
            get
            {
                string db_value = "";
                // Returns the member's own character as a one-character string; the unset value 0
                // falls to the default branch and gives "".
                switch (_compareOperator)
                {
                    case FilterDefinition.Operators.EqualTo:
                        db_value = "=";
                        break;
                    case FilterDefinition.Operators.OneOf:
                        db_value = "1";
                        break;
                    case FilterDefinition.Operators.LessThan:
                        db_value = "<";
                        break;
                    case FilterDefinition.Operators.GreaterThan:
                        db_value = ">";
                        break;
                    case FilterDefinition.Operators.LessThanOrEqual:
                        db_value = "D";
                        break;
                    case FilterDefinition.Operators.GreaterThanEqual:
                        db_value = "U";
                        break;
                    case FilterDefinition.Operators.Between:
                        db_value = "B";
                        break;
                    case FilterDefinition.Operators.StartsWith:
                        db_value = "S";
                        break;
                    case FilterDefinition.Operators.Like:
                        db_value = "L";
                        break;
                    case FilterDefinition.Operators.Null:
                        db_value = "0";
                        break;
                    default:
                        db_value = "";
                        break;

                }
                return db_value;
            }
            set
            {
                // Symbols are matched exactly, but the letter codes accept both cases (e.g. "d"
                // gives LessThanOrEqual), and "-" is a second spelling of EqualTo. Every other
                // input, including "0", "", null and unknown letters, lands on Null, so this
                // setter always assigns a member.
                switch (value)
                {
                    case "-":
                    case "=":
                        _compareOperator = FilterDefinition.Operators.EqualTo;
                        break;
                    case "1":
                        _compareOperator = FilterDefinition.Operators.OneOf;
                        break;
                    case "<":
                        _compareOperator = FilterDefinition.Operators.LessThan;
                        break;
                    case ">":
                        _compareOperator = FilterDefinition.Operators.GreaterThan;
                        break;
                    case "D":
                    case "d":
                        _compareOperator = FilterDefinition.Operators.LessThanOrEqual;
                        break;
                    case "U":
                    case "u":
                        _compareOperator = FilterDefinition.Operators.GreaterThanEqual;
                        break;
                    case "B":
                    case "b":
                        _compareOperator = FilterDefinition.Operators.Between;
                        break;
                    case "S":
                    case "s":
                        _compareOperator = FilterDefinition.Operators.StartsWith;
                        break;
                    case "L":
                    case "l":
                        _compareOperator = FilterDefinition.Operators.Like;
                        break;
                    case "0":
                    default:
                        _compareOperator = FilterDefinition.Operators.Null;
                        break;
                }
            }
        }

        /// <summary>
        /// instance variable for the comparison value
        /// </summary>
        public string CompareValue
        {
            set { _compareValue = value; }
            get { return _compareValue; }
        }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public DataTypes DataType
        {
            get
            {
                return _dataType;
            }
            set
            {
                // This type chooses the quoting in CompareValueForSQL; RawDataType is a separate
                // field that only feeds RawDataTypeDB.
                _dataType = value;
            }
        }
        /// <summary>
        /// Gets or sets the raw type of the data.
        /// </summary>
        /// <value>
        /// The raw type of the data.
        /// </value>
        public DataTypes RawDataType
        {
            get
            {
                return _rawDataType;
            }
            set
            {
                _rawDataType = value;
            }
        }

        /// <summary>
        /// Gets or sets the data type database value.
        /// </summary>
        /// <value>
        /// The data type database value.
        /// </value>
        public string DataTypeDB
        {
            get
            {
                // The codes are "1" Char, "2" Number, "3" Date and "6" Literal; any other
                // DataTypes member reads back as "".
                switch (_dataType)
                {
                    case (DataTypes.Char):
                        return "1";
                    case (DataTypes.Number):
                        return "2";
                    case (DataTypes.Literal):
                        return "6";
                    case (DataTypes.Date):
                        return "3";
                    default:
                        return "";
                }
            }
            set
            {
                // Null or empty leaves the type untouched, while any other unknown code, such as
                // "4", becomes Char.
                if (string.IsNullOrEmpty(value)) return;
                switch (value)
                {
                    case "1":
                        _dataType = DataTypes.Char;
                        break;
                    case "2":
                        _dataType = DataTypes.Number;
                        break;
                    case "6":
                        _dataType = DataTypes.Literal;
                        break;
                    case "3":
                        _dataType = DataTypes.Date;
                        break;
                    default:
                        _dataType = DataTypes.Char;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets or sets the raw data type database value.
        /// </summary>
        /// <value>
        /// The raw data type database value.
        /// </value>
        public string RawDataTypeDB
        {
            get
            {
                // Reading and writing are not symmetric: the setter groups many codes into four
                // types, and this getter writes back one code per type. For example, setting "-9"
                // gives Char, which reads back as "12"; an unlisted type reads as "0".
                switch (_rawDataType)
                {
                    case (DataTypes.Char):
                        return "12";
                    case (DataTypes.Number):
                        return "2";
                    case (DataTypes.Literal):
                        return "0";
                    case (DataTypes.Date):
                        return "11";
                    default:
                        return "0";
                }
            }
            set
            {
                
                // Null or empty is ignored; every other value picks a type, and anything not
                // listed, including "0", becomes Literal.
                if (string.IsNullOrEmpty(value)) return;
                switch (value)
                {
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                    case "7":
                    case "8":
                    case "-5":
                    case "-6":
                        _rawDataType = DataTypes.Number;
                        break;
                    case "9":
                    case "10":
                    case "11":
                        _rawDataType = DataTypes.Date;
                        break;
                    case "1":
                    case "12":
                    case "-1":
                    case "-11":
                    case "-9":
                    case "-10":
                    case "-8":
                        _rawDataType = DataTypes.Char;
                        break;
                    default:
                        _rawDataType = DataTypes.Literal;
                        break;
                }
            }
        }
        /// <summary>
        /// Gets the data type display.
        /// </summary>
        /// <value>
        /// The data type display.
        /// </value>
        public KSEntity DataTypeDisplay
        {
            get
            {
                // The display Ids are 1 Char, 2 Number, 3 Date and 4 Literal, unlike DataTypeDB
                // where Literal is "6"; unmatched types are shown as Char.
                switch (_dataType)
                {
                    case (DataTypes.Char):
                        return new KSEntity() { Id = 1, Text = "Char", Items = null };

                    case (DataTypes.Number):
                        return new KSEntity() { Id = 2, Text = "Number", Items = null };
                    case (DataTypes.Date):
                        return new KSEntity() { Id = 3, Text = "Date", Items = null };
                    case (DataTypes.Literal):
                        return new KSEntity() { Id = 4, Text = "Literal", Items = null };

                    default:
                        return new KSEntity() { Id = 1, Text = "Char", Items = null };
                }
            }
        }

        /// <summary>
        /// Sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string DataTypeSet
        {
            set
            {
                if (string.IsNullOrEmpty(value)) return;

                // Matching ignores surrounding spaces and case, so "Number " selects Number; null,
                // empty or unknown text leaves the type unchanged.
                string checkValue = value.Trim().ToLower();
                switch (checkValue)
                {
                    case "char":
                        _dataType = DataTypes.Char;
                        break;
                    case "number":
                        _dataType = DataTypes.Number;
                        break;
                    case "date":
                        _dataType = DataTypes.Date;
                        break;
                    case "literal":
                        _dataType = DataTypes.Literal;
                        break;
                }
            }
        }

        /// <summary>
        /// instance variable to hold the prompt the analyst will be asked to supply if specified
        /// </summary>
        public string Prompt
        {
            // Written as the last field of ToStringDB and not used when building SQL.
            set { _prompt = value; }
            get { return _prompt; }
        }

        /// <summary>
        /// instance variable which says how the conditions are put together
        /// </summary>
        public AndOrTypes AndOr
        {
            get { return _andOr; }
            set { _andOr = value; }
        }

        /// <summary>
        /// Gets or sets the and or database.
        /// </summary>
        /// <value>
        /// The and or database.
        /// </value>
        public string AndOrDB
        {
            get
            {
                // Returns "" for the unset value 0, so ToStringDB then writes an empty field.
                switch (_andOr)
                {
                    case AndOrTypes.And:
                        return "A";
                    case AndOrTypes.Or:
                        return "O";
                    default:
                        return "";
                }
            }
            set
            {
                // Null and empty are ignored; the rest is uppercased, so "o" gives Or, and
                // anything other than "O" becomes And.
                if (value == null || value.Equals("")) return;
                switch (value.ToUpper())
                {
                    case "O":
                        _andOr = AndOrTypes.Or;
                        break;
                    case "A":
                    default:
                        _andOr = AndOrTypes.And;
                        break;
                }
            }
        }
        /// <summary>
        /// Gets the and or display.
        /// </summary>
        /// <value>
        /// The and or display.
        /// </value>
        public KSEntity AndOrDisplay
        {
            get
            {
                // The unset 0 is shown as And (Id 1), matching the And fallback in AndOrDB's
                // setter.
                switch (_andOr)
                {
                    case AndOrTypes.And:
                        return new KSEntity()
                        {
                            Id = 1,
                            Text = "And",
                            Items = null
                        };
                    case AndOrTypes.Or:
                        return new KSEntity()
                        {
                            Id = 2,
                            Text = "Or",
                            Items = null
                        };
                    default:
                        return new KSEntity()
                        {
                            Id = 1,
                            Text = "And",
                            Items = null
                        };
                    
                }
                 
            }
        }

        /// <summary>
        /// Sets the and or.
        /// </summary>
        /// <value>
        /// The and or.
        /// </value>
        public string AndOrSet
        {
            set {
                // A case-sensitive match on the display Text "And" or "Or"; any other text,
                // including null, leaves the value unchanged.
                switch(value)
                {
                    case "And":
                        _andOr = AndOrTypes.And;
                        break;
                    case "Or":
                        _andOr = AndOrTypes.Or;
                        break;
                }

            }
        }


        /// <summary>
        /// Gets or sets the FilterDefinition's ID.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Gets and Sets the param(?) sequence number list for the FilterDefinition
        /// </summary>
        public List<int> ParamSequenceNumberList
        {
            get
            {
                return _paramSequenceNumberList;
            }
            set
            {
                // Keeps the caller's list object itself, so later changes to that list are seen
                // here.
                _paramSequenceNumberList = value;
            }
        }

        /// <summary>
        /// Gets or sets the table.
        /// </summary>
        /// <value>
        /// The table.
        /// </value>
        public string Table
        {
            get
            {
                // Neither constructor sets this, so it is null until assigned; ToStringDB and
                // GetSQL do not read it.
                return _table;
            }
            set
            {
                _table = value;
            }
        }


        /// <summary>
        /// creates a comparison string between a column and a value
        /// </summary>
        /// <returns> </returns>
        public string ToStringDB()
        {
            return Column + "\u0001" + IsOrNotDB + "\u0001" + CompareOperatorDB + "\u0001" + CompareValue
                + "\u0001" + DataTypeDB + "\u0001" + AndOrDB +
                "\u0001" + RawDataTypeDB + "\u0001" + Prompt;
        }

        #region comparison operators
        
        /// <summary>
        /// adds the single quotes around character comparison values only
        /// </summary>
        /// <returns></returns>
        public String CompareValueForSQL(ClientConnection conn, Boolean isPreview)
        {
            var paramPlaceholders = new[] { "?", 
                                            "'?'", 
                                            "[?]", 
                                            "{?}", 
                                            "#?#" };
            
            // first translate date variables
            var modifiedCompareValueString = _compareValue;
            // Outside preview the stored text is kept as written; in preview it is first passed
            // through DateCalculation.TranslateDateVariable.
            if (isPreview)
            {
                //for preview use real data
                modifiedCompareValueString = DateCalculation.TranslateDateVariable(_compareValue);
            }
            
            if (CompareOperator == FilterDefinition.Operators.Between || CompareOperator == FilterDefinition.Operators.OneOf)
            {
                //構成在一起的變數替換比照
                //%YEAR_BEGIN% = DB_FIELD >= 2015 AND DB_FIELD <=2016
                //%YEAR_BEGIN%^^%YEAR_END% = DB_FIELD >= ?2014 AND  DB_FIELD <= ?2015
                var cmprValueArray = _compareValue.Split('\u0002'); //將BETWEEN的條件參數分開

                // Counts the placeholders met so far, so the n-th placeholder takes
                // ParamSequenceNumberList[n]; the list needs at least that many entries.
                int nParamCounter = 0;  //指到 ParamSequenceNumberList 這個 list array 對應的項目所使用

                // replace each individual compare value
                if (cmprValueArray.Length > 0)
                {
                    // Split always returns at least one element, so this block always runs and
                    // rebuilds the value.
                    var replaceBuilder = new StringBuilder();

                    for (int i = 0; i < cmprValueArray.Length; ++i)
                    {
                        if (paramPlaceholders.Any(s => cmprValueArray[i].Equals(s)))
                        {
                            replaceBuilder.Append("!!" + Column + ParamSequenceNumberList[nParamCounter] + "!!");
                            ++nParamCounter;
                        }
                        else
                        {
                            // not one of the placeholders, just append what is there (a date variable translated for preview)
                            replaceBuilder.Append(isPreview ? DateCalculation.TranslateDateVariable(cmprValueArray[i]) : cmprValueArray[i]);
                        }

                        // add the delimiter back in between the BETWEEN parameters
                        if (i + 1 != cmprValueArray.Length) replaceBuilder.Append('\u0002');
                    }
                    modifiedCompareValueString = replaceBuilder.ToString();
                }
            }
            else
            {
                // Single-valued operators check the whole stored value and always take list entry
                // 0, e.g. value "[?]" with Column AMT and list [7] gives "!!AMT7!!"; any other
                // value keeps its raw or preview-translated text.
                if (paramPlaceholders.Any(s => _compareValue.Equals(s)))
                {
                    modifiedCompareValueString = "!!" + Column + ParamSequenceNumberList[0] + "!!";
                }
            }
            var leftChar = "";
            var rightChar = "";

            //逐漸改為依 Datatype判斷,而非(compareValue.Length > 1) 避免0-0-3936 evaluated as Literal error
            switch (_dataType)
            {
                // A value already wrapped in single quotes is returned untouched, with no doubling
                // of inner quotes and no Between/OneOf joining. Otherwise each embedded quote is
                // doubled before wrapping, e.g. O'Neil becomes 'O''Neil', and a token such as
                // !!QTY3!! becomes '!!QTY3!!'.
                case DataTypes.Char:
                    leftChar = "'";
                    rightChar = "'";
                    if (modifiedCompareValueString.StartsWith(leftChar) && modifiedCompareValueString.EndsWith(rightChar))
                        return modifiedCompareValueString;
                    else
                        return GetModifiedCompareValueString(modifiedCompareValueString.Replace("'", "''"), leftChar, rightChar);

                case DataTypes.Date:
                    // Checks run in order and the first matching connection wins: Oracle gets
                    // TO_DATE('value', 'mask') with ClientConnection.OracleDateMask, ProvideX or
                    // COdbc get {d'value'}, Access gets #value#, and any other connection uses its
                    // own DateChar and DateCharRight.
                    if (conn.IsOracle())
                    {
                        return GetModifiedCompareValueString(modifiedCompareValueString, " TO_DATE('", "', '" + ClientConnection.OracleDateMask + "')");
                    }
                    else if (conn.IsProvidex() || conn.IsCOdbc())
                    {//Date split with the odbc driver
                        return GetModifiedCompareValueString(modifiedCompareValueString, "{d'", "'}");
                    }
                    else if (conn.IsAccess)
                    {
                        return GetModifiedCompareValueString(modifiedCompareValueString, "#", "#");
                    }

                    leftChar = conn.DateChar;
                    rightChar = conn.DateCharRight;

                    return GetModifiedCompareValueString(modifiedCompareValueString, conn.DateChar, conn.DateCharRight);


                // Numbers and literals get no wrapping, so the value goes in exactly as typed,
                // e.g. 100 stays 100.
                case DataTypes.Number:
                case DataTypes.Literal:
                    leftChar = "";
                    rightChar = "";
                    return GetModifiedCompareValueString(modifiedCompareValueString, leftChar, rightChar);
                default:
                    // Any other data type yields an empty value.
                    return "";
            }
        }

        /// <summary>
        /// 依compareoperator來組出對應DB語法
        /// </summary>
        /// <param name="rawCompareValueString"></param>
        /// <param name="LeftChar"></param>
        /// <param name="RightChar"></param>
        /// <returns></returns>
        private string GetModifiedCompareValueString(string rawCompareValueString, string LeftChar, string RightChar)
        {
            var valueStringArray = rawCompareValueString.Split('\u0002');
            StringBuilder sb = new StringBuilder();
            int length = valueStringArray.Length;
            if (length > 0)
            {
                foreach (var entry in valueStringArray)
                {
                    // For Between and OneOf each part is padded with spaces and followed by AND or
                    // a comma. For any other operator the wrapped parts are appended back to back,
                    // so a single Char value 5 gives '5'.
                    if (CompareOperator == FilterDefinition.Operators.Between || CompareOperator == FilterDefinition.Operators.OneOf)
                    {
                        sb.Append(" " + LeftChar + entry + RightChar + " ");
                        if (length > 1)
                        {
                            if (CompareOperator == FilterDefinition.Operators.Between)
                                sb.Append("AND");
                            else
                                sb.Append(",");
                        }
                    }
                    else
                        sb.Append(LeftChar + entry + RightChar);
                    length--;
                }
            }
            return sb.ToString();
        }

        #endregion

        #region  Get SQL String for Query

        /// <summary>
        /// Builds "column op value" from the column and a space, then the operator chosen by
        /// IsOrNot, where false picks the logical opposite (EqualTo becomes &lt;&gt;, LessThan
        /// becomes &gt;=). Example: AMT, GreaterThan, IsOrNot false and Number "100" give "AMT
        /// &lt;= 100". An operator that matches no case, such as the unset value 0, returns just
        /// the column and a space.
        /// </summary>
        public String GetSQL(ClientConnection conn, Boolean isPreview)
        {
            var sqlString = "";

            sqlString += _column + " ";

            string aString = string.Empty;
            switch (CompareOperator)
            {
                case FilterDefinition.Operators.EqualTo:
                    sqlString += IsOrNot ? " = " : " <> ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.LessThan:
                    sqlString += IsOrNot ? " < " : " >= ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.LessThanOrEqual:
                    sqlString += IsOrNot ? " <= " : " > ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.GreaterThan:
                    sqlString += IsOrNot ? " > " : " <= ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.GreaterThanEqual:
                    sqlString += IsOrNot ? " >= " : " < ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.Like:
                    sqlString += IsOrNot ? " like " : " not like ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.StartsWith:
                    sqlString += IsOrNot ? " like " : " not like ";
                    aString = CompareValueForSQL(conn, isPreview);
                    // Char values come back quoted, so all single quotes are stripped and the
                    // pattern is rebuilt as 'value%', e.g. AB as Char becomes 'AB' and then 'AB%'.
                    // Other types keep their formatting inside the quotes, e.g. Number 12 gives
                    // '12%'.
                    sqlString += "'" + (_dataType == DataTypes.Char ? aString.Replace("'", "") : aString);
                    sqlString += "%'";
                    break;
                case FilterDefinition.Operators.Between:
                    // The value arrives as " low AND high " from GetModifiedCompareValueString, so
                    // it completes the BETWEEN clause directly.
                    sqlString += _isOrNot ? " BETWEEN " : " NOT BETWEEN ";
                    sqlString += CompareValueForSQL(conn, isPreview);
                    break;
                case FilterDefinition.Operators.OneOf:
                    sqlString += IsOrNot ? " in " : " not in ";
                    aString = CompareValueForSQL(conn, isPreview);
                    // A Char value stored already quoted around a list, e.g. '(1,2)', is returned
                    // untouched by CompareValueForSQL, so its outer quotes are removed here to
                    // leave (1,2).
                    if (aString.StartsWith("'(") && aString.EndsWith(")'"))
                    {
                        aString = aString.Remove(0, 1);
                        aString = aString.Remove(aString.Length - 1, 1);
                    }
                    sqlString += aString.StartsWith("(") && aString.EndsWith(")") ? aString : "(" + aString + ")";

                    break;
                case FilterDefinition.Operators.Null:
                    // The compare value is not used; only IsOrNot chooses between is null and is
                    // not null.
                    sqlString += IsOrNot ? " is null " : " is not null ";
                    break;
            }

            return sqlString;
        }

        #endregion
    }
}
