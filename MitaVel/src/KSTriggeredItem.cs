/*
 * Holds one triggered row's event, unique value and table, and can shorten the value to the length
 * limit passed in for the triggerbig table.
 */
using System;

namespace MitaVel
{
    public class KSTriggeredItem
    {
        private int _triggerbigMaxValue;
        public KSTriggeredItem(int triggerbigMaxValue)
        {
            _triggerbigMaxValue = triggerbigMaxValue;
        }

        public int EventID { get; set; }
        public object UniqueValue { get; set; }
        public int UniqueType { get; set; } // mssql=1 Oracle=2
        public string TriggerTable { get; set; }
        public DateTime LastDate { get; set; }

        /// <summary>
        /// Acts only when TriggerTable is exactly "triggerbig", and needs TriggerTable and
        /// UniqueValue to be non-null. With a limit of 10, "ABCDEFGHIJKL" becomes "ABCDEFGHIJ", and
        /// the truncated value is stored as a string.
        /// </summary>
        public void TruncateData()
        {
            if (TriggerTable.Equals("triggerbig"))
            {
                var uniqueKeyVal= UniqueValue.ToString();
                if (uniqueKeyVal.Length > _triggerbigMaxValue)
                {
                    UniqueValue = uniqueKeyVal.Substring(0, _triggerbigMaxValue);
                }
            }
        }
    }
}
