/*
 * Pairs the last and new value of one changed item for an event, and reports whether they differ.
 */
using System;

namespace MitaVel
{
    public class KSChangedItem
    {
        public int Id { get; set; }
        public int Index { get; set; }
        public string ChangedName { get; set; }
        public string UniqueValue { get; set; }
        public string LastChangedValue { get; set; }
        public string NewChangedValue { get; set; }
        public DateTime ChangedLastDate { get; set; }
        public int EventID { get; set; }
        public bool HasValueChanged
        {
            get
            {
                // When both values are present they are trimmed and compared case-sensitively, so
                // "abc " and "abc" count as unchanged. Two nulls count as unchanged, and one null,
                // such as null against "", counts as changed.
                if (LastChangedValue != null && NewChangedValue!=null)
                { return !LastChangedValue.Trim().Equals(NewChangedValue.Trim()); }
                else if (LastChangedValue == null && NewChangedValue == null)
                    return false;

                return true;
            }
        }

    }
}
