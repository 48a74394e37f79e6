/*
 * Formats raw column text according to a trailing format character, names the marker strings used
 * in event templates, and resolves date placeholders. FormatResponseColumnValue branches on that
 * character and, for the display-length character, hands the value to
 * FormatValueWithDisplayLengthChar, which picks padding by SQL column type. TranslateDateVariable
 * handles the last-checked placeholder itself and passes every other name to DateCalculation. The
 * instance holds only the logger used to record caught exceptions, and a failure is reported
 * through the return value rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using KSContracts;

using GarbeTec;

namespace TorroTec
{
    //9718 ESCALATION - PROBLEM WITH EVENT ENGINE PROCESS PULLING RECORDS FROM MULTIPLE TABLES. **
    public class ALMELIXHelper
    {
        protected IKSLogger _logger;
        /// <summary>
        /// TranslateDateVariable compares against this placeholder with exact string equality,
        /// including the percent signs.
        /// </summary>
        public const string LAST_CHECKED_DATE_YYYY_MM_DD = "%Last Date/Time Event Checked%";
        public const string BEGIN_REPEAT = "{BEGIN*REPEAT}";
        public const string END_REPEAT = "{END*REPEAT}";
        /// <summary>
        /// EventExecutionContext rewrites these HTML-comment markers into the brace forms above
        /// before it splits a template into left, repeated and right parts.
        /// </summary>
        public const string KS_BEGIN_REPEAT_HTML_TAG = "<!--BEGIN*REPEAT-->";
        public const string KS_END_REPEAT_HTML_TAG = "<!--END*REPEAT-->";
        /// <summary>
        /// After repeat expansion, every occurrence of this attribute text is removed from the
        /// output.
        /// </summary>
        public const string KS_CUSTOM_STYLE = @"class=""ks-repeat""";
        /// <summary>
        /// This prefix is twelve characters long, and EventExecutionContext relies on that: it
        /// compares Left(12) and takes Substring(12) as the changed column, so "*Last_Value@Status"
        /// yields "Status".
        /// </summary>
        public const string LAST_VALUE = "*Last_Value@";
        /// <summary>
        /// These seven characters are the same set that KSColumn accepts as a token's last
        /// character.
        /// </summary>
        public const string DISPLAY_LENGTH_CHAR = "+";
        public const string CURRENCY_RIGHT_JUSTIFIED_CHAR = "$";
        public const string CURRENCY_LEFT_JUSTIFIED_CHAR = "&";
        public const string NUMERIC_RIGHT_JUSTIFIED_CHAR = "#";
        public const string NUMERIC_LEFT_JUSTIFIED_CHAR = "%";
        public const string NUMERIC_RIGHT_JUSTIFIED_NO_DECIMAL_CHAR = "!";
        public const string NUMERIC_LEFT_JUSTIFIED_NO_DECIMAL_CHAR = "*";
        private string _className = "ALMELIXHelper";
        /// <summary>
        /// This static table is shared by every instance and can be replaced through its setter;
        /// keys 0 and 6 both map to "triggerbig".
        /// </summary>
        public static Dictionary<int, string> TriggerTable { get; set; } = new Dictionary<int, string> { { 1, "triggernumber" }, { 2, "triggerdatetime" }, { 3, "triggertiny" },
            { 4, "triggersmall" }, { 5, "triggermedium" }, { 6, "triggerbig" }, { 0, "triggerbig" } };

        public ALMELIXHelper(IKSLogger logger)
        {
            _logger = logger;
        }

        //http://www.h-online.com/open/HTML-blueprint-925/6-Encoding-special-characters-924/3
        public string ReplaceEscapeChars(string columnValue)
        {
            columnValue.Replace("<", "&lt;");
            columnValue.Replace(">", "&gt;");
            columnValue.Replace("&", "&amp;");
            return columnValue;
        }

        /// <summary>
        /// Any parse failure becomes zero because TryParse leaves 0 in its out value, and a zero
        /// result always comes back as empty text. If an exception is caught, it is logged and the
        /// method returns null instead of text.
        /// </summary>
        public string FormatResponseColumnValue(string rightChar, string columnValue, int columnSize, SqlDbType columnType, int displayLength)
        {
            try
            {
                decimal decValue;
                int intValue;
                Double dblValue;
                switch (rightChar)
                {
                    case DISPLAY_LENGTH_CHAR:
                        return FormatValueWithDisplayLengthChar(columnValue, columnSize, columnType);
                        

                    case CURRENCY_RIGHT_JUSTIFIED_CHAR:
                        // Only this branch keeps the original text rather than re-rendering the
                        // parsed number; for example, "12.50" stays "12.50" and is then padded to
                        // 18 characters.
                        decimal.TryParse(columnValue, out decValue);
                        if (decValue == decimal.Zero)
                            columnValue = string.Empty;
                        // A displayLength of 0 means the default width: 18 for the decimal
                        // branches and 12 for the rounded branches further down.
                        if (displayLength == 0)
                            columnValue = columnValue.PadLeft(18);
                        else
                            columnValue = columnValue.PadLeft(displayLength);
                        return columnValue;

                    case CURRENCY_LEFT_JUSTIFIED_CHAR:
                        decimal.TryParse(columnValue, out decValue);
                        if (decValue == decimal.Zero)
                            columnValue = string.Empty;
                        else
                            columnValue = decValue.ToString();
                        return columnValue.ToString();

                    case NUMERIC_RIGHT_JUSTIFIED_CHAR:
                        decimal.TryParse(columnValue, out decValue);
                        if (decValue == decimal.Zero)
                            columnValue = string.Empty;
                        else
                            columnValue = decValue.ToString();
                        if (displayLength == 0)
                            columnValue = columnValue.PadLeft(18);
                        else
                            columnValue = columnValue.PadLeft(displayLength);
                        return columnValue;

                    case NUMERIC_LEFT_JUSTIFIED_CHAR:
                        // This branch parses as int, so "12.5" fails to parse, becomes 0 and is
                        // returned empty.
                        int.TryParse(columnValue, out intValue);
                        if (intValue == 0)
                            columnValue = string.Empty;
                        else
                            columnValue = intValue.ToString();
                        return columnValue;

                    case NUMERIC_RIGHT_JUSTIFIED_NO_DECIMAL_CHAR:
                        double.TryParse(columnValue, out dblValue);
                        if (dblValue == 0)
                            columnValue = string.Empty;
                        else
                        {
                            // Math.Round on a double rounds halves to even, so 2.5 gives "2" and
                            // 3.5 gives "4". A rounded value outside the int range fails the int
                            // parse and comes out as "0".
                            int.TryParse(Math.Round(dblValue).ToString(), out intValue);
                            columnValue = intValue.ToString();
                        }
                        if (displayLength == 0)
                            columnValue = columnValue.PadLeft(12);
                        else
                            columnValue = columnValue.PadLeft(displayLength);
                        return columnValue;

                    case NUMERIC_LEFT_JUSTIFIED_NO_DECIMAL_CHAR:
                        double.TryParse(columnValue, out dblValue);
                        if (dblValue == 0)
                            columnValue = string.Empty;
                        else
                        {
                            int.TryParse(Math.Round(dblValue).ToString(), out intValue);
                            columnValue = intValue.ToString();
                        }
                        return columnValue;

                    default:
                        return columnValue;

                }
            }
            catch (Exception ex)
            {
                _logger.Error(this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
            return null;
        }

        /// <summary>
        /// Text types are right-padded to the column size, and Decimal or Int values are
        /// re-rendered and left-padded to 15. The widths for the remaining types are computed from
        /// the input length, not the output length. If padding throws, the catch logs the exception
        /// and the result stays empty.
        /// </summary>
        private string FormatValueWithDisplayLengthChar(string columnValue, int columnSize, SqlDbType columnType)
        {
            string outputValue = string.Empty;
            try
            {
                switch (columnType)
                {
                    case SqlDbType.Char:
                    case SqlDbType.NVarChar:
                    case SqlDbType.VarChar:
                        outputValue = columnValue.PadRight(columnSize);
                        break;

                    case SqlDbType.Decimal:
                    case SqlDbType.Int:
                        decimal decValue;
                        decimal.TryParse(columnValue, out decValue);
                        outputValue = decValue.ToString().PadLeft(15);
                        break;

                    case SqlDbType.BigInt:
                    case SqlDbType.Bit:
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                        int intValue;
                        int.TryParse(columnValue, out intValue);
                        // Because the pad width is 8 minus the input length, "42" gets six spaces
                        // in front.
                        outputValue = string.Empty.PadRight(8 - columnValue.Length) + intValue.ToString();
                        break;

                    case SqlDbType.Float:
                    case SqlDbType.Real:
                        double dblValue;
                        double.TryParse(columnValue, out dblValue);
                        outputValue = string.Empty.PadRight(20 - columnValue.Length) + dblValue.ToString();
                        break;

                    case SqlDbType.DateTime:
                    case SqlDbType.Date:
                        DateTime dtTime;
                        DateTime.TryParse(columnValue, out dtTime);
                        // The parse result is rendered as a short date in the current culture;
                        // text that cannot be parsed yields DateTime.MinValue.
                        outputValue = dtTime.ToShortDateString().PadRight(22 - columnValue.Length);
                        break;

                    default:
                        outputValue = columnValue.PadRight(columnSize - columnValue.Length);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(this.GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
            return outputValue;
        }

        /// <summary>
        /// For the last-checked placeholder, a null date gives empty text and any other value uses
        /// DateTime's culture-dependent ToString. EventExecutionContext treats a result equal to
        /// the name it passed as meaning "not a date variable" and then looks the name up as a
        /// column.
        /// </summary>
        public string TranslateDateVariable(string variableName, DateTime? lastChecked)
        {
            if (variableName == LAST_CHECKED_DATE_YYYY_MM_DD)
            {
                if (lastChecked == null)
                    return string.Empty;
                else
                    return lastChecked.ToString();
            }

            return DateCalculation.TranslateDateVariable(variableName);

        }
   }    
}
