/*
 * Parses a column token with optional suffixes into a column name plus formatting rules: a
 * trailing '~' for blank-on-null, one format character from "+$#%&!*", and a ":width". Load then
 * reads that column from a DataRow and builds padded, culture-formatted text. Value returns that
 * text, with spaces swapped for &nbsp; when HTML output was requested. Because this is a struct,
 * each copy keeps its own parse state and loaded value.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using GarbeTec;

namespace TorroTec
{
    public struct KSColumn
    {
        const char SKYP_CHAR = '~';
        const string PREDEFINED_DISPLAY_CHARS = "+$#%&!*";
        const string HTML_SPACE = "&nbsp;";
        const char LENGTH_CHAR = ':';

        int _displayLength;
        KSAlignEnum _align;
        KSTypeEnum _ksType;
        bool _hasDecimal;
        bool _isHTMLFormat;
        string _value;
        bool _skipNull;
        bool _isNull;

        public string Name { get; set; }

        public string Value
        {
            get
            {
                if (!_isHTMLFormat)
                    return _value;
                return _value.Replace(" ", HTML_SPACE);
            }
        }

        public KSColumn(string token, bool isHTMLFormat)
        {
            _displayLength = 0;
            _isHTMLFormat = isHTMLFormat;
            _align = KSAlignEnum.Left;
            _ksType = KSTypeEnum.None;
            _hasDecimal = true;
            _value = string.Empty;
            Name = token;
            _skipNull = false;
            _isNull = false;

            if (string.IsNullOrEmpty(token))
                return;

            // Suffixes are stripped from the right in a fixed order, '~' first, then the format
            // character, then the width. For example, "Amount:10$~" gives skip-null, currency,
            // right alignment, width 10 and Name "Amount".
            char rightChar = token[token.Length - 1];
            if (rightChar == SKYP_CHAR)
            {
                token = token.Left(token.Length - 1);
                rightChar = token[token.Length - 1];
                _skipNull = true;
            }
            // A last character that is not a format character stays in the name, and
            // AssignAlignmentAndType then falls to its default.
            if (PREDEFINED_DISPLAY_CHARS.Contains(rightChar))
                token = token.Left(token.Length - 1);

            // A colon at position 0 is ignored, and a width that parses to 0 or fails to parse
            // leaves the colon text in the name.
            if (token.IndexOf(LENGTH_CHAR) > 0)
            {
                int.TryParse(token.Substring(token.IndexOf(LENGTH_CHAR) + 1), out _displayLength);
                if (_displayLength > 0)
                    token = token.Left(token.IndexOf(LENGTH_CHAR));
            }
            Name = token;
            AssignAlignmentAndType(rightChar);

        }

        /// <summary>
        /// Name must be a column of the row; callers check Columns.Contains before calling. A
        /// DBNull value is read as empty text and recorded as null.
        /// </summary>
        public void Load(DataColumnCollection columns, DataRow row)
        {
            if (DBNull.Value != row[Name])
            {
                _isNull = false;
                _value = row[Name].ToString();
            }
            else
            {
                _isNull = true;
                _value = string.Empty;
            }
            switch (_ksType)
            {
                case KSTypeEnum.Currency:
                    decimal dec_Amount = 0;

                    if (decimal.TryParse(Value, out dec_Amount))
                    {
                        // Currency values are re-rendered with the "C" format in the current
                        // culture, and unparseable text is left as read.
                        _value = dec_Amount.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
                    }
                    break;
                case KSTypeEnum.Numeric:
                    decimal dec_Number = 0;
                    if (decimal.TryParse(Value, out dec_Number))
                    {
                        if (_hasDecimal)
                            _value = dec_Number.ToString("N",
                                    System.Globalization.CultureInfo.CurrentCulture);
                        else
                            _value = dec_Number.ToString("N0",
                                    System.Globalization.CultureInfo.CurrentCulture);
                    }
                    break;
                // Untyped values are cut or padded to the width here, then the width is set to -1
                // so the general padding below skips them.
                case KSTypeEnum.None:
                    if (_displayLength > 0)
                    {
                        if (_displayLength < _value.Length)
                            _value = _value.Substring(0, _displayLength);
                        else
                            _value = _value.PadRight(_displayLength);
                    }
                    _displayLength = -1;
                    break;
            }

            // A typed value with no width gets one extra pad character, so "$5.00" aligned right
            // becomes " $5.00".
            if (_displayLength == 0)
                _displayLength = Value.Length + 1;

            if (_displayLength > 0)
            {
                if (_align == KSAlignEnum.Right)
                    _value = Value.PadLeft(_displayLength);
                else
                    _value = Value.PadRight(_displayLength);
            }
            // Without the '~' suffix, a null is still padded to its width with spaces.
            if (_isNull && _skipNull)
                _value = string.Empty;
        }

        void AssignAlignmentAndType(char rigthChar)
        {
            switch (rigthChar)
            {
                // '+' means untyped and left-aligned; any character not listed takes the default
                // branch with the same type and alignment.
                case '+':
                    _hasDecimal = false;
                    _ksType = KSTypeEnum.None;
                    _align = KSAlignEnum.Left;
                    break;
                case '$':
                    _hasDecimal = true;
                    _ksType = KSTypeEnum.Currency;
                    _align = KSAlignEnum.Right;
                    break;
                case '&':
                    _hasDecimal = true;
                    _ksType = KSTypeEnum.Currency;
                    _align = KSAlignEnum.Left;
                    break;
                case '#':
                    _hasDecimal = true;
                    _ksType = KSTypeEnum.Numeric;
                    _align = KSAlignEnum.Right;
                    break;
                case '%':
                    _hasDecimal = true;
                    _ksType = KSTypeEnum.Numeric;
                    _align = KSAlignEnum.Left;
                    break;
                case '!':
                    _hasDecimal = false;
                    _ksType = KSTypeEnum.Numeric;
                    _align = KSAlignEnum.Right;
                    break;
                case '*':
                    _hasDecimal = false;
                    _ksType = KSTypeEnum.Numeric;
                    _align = KSAlignEnum.Left;
                    break;
                default:
                    _hasDecimal = true;
                    _ksType = KSTypeEnum.None;
                    _align = KSAlignEnum.Left;
                    break;
            }
        }
    }
}
