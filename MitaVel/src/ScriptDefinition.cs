/*
 * Carries the fields of one script definition record as plain auto-properties on top of KSEntity,
 * with no behavior of its own.
 */
namespace MitaVel {
    using System;


    /// <summary>
    /// Unassigned ints are 0, strings null and the two DateTime properties DateTime.MinValue,
    /// unlike the string.Empty defaults used by sibling classes.
    /// </summary>
    public class ScriptDefinition : KSEntity {

        public int EPakID { get; set; }
        public int Outline_ID { get; set; }
        public int Outline_Owner_ID { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Application { get; set; }
        public string Description { get; set; }
        public string Filespec { get; set; }
        public int Connection_ID { get; set; }
        public string Unique_Column { get; set; }
        public int Unique_Type { get; set; }
        public string Column_Text { get; set; }
        public string Column_Type { get; set; }
        public string Notes { get; set; }
        public string Changed_User { get; set; }
        public DateTime Changed_Date { get; set; }
        public DateTime Created_Date { get; set; }
        public string Created_User { get; set; }
        public string Changed_Version { get; set; }
        public string Created_Version { get; set; }

      
	}
}
