using Newtonsoft.Json;

namespace MitaVel
{
    /// <summary>
    /// This is an older way to notify user or computer of a specific event.  This supports only KSActions and Sliders 
    /// right now.
    /// </summary>
    public class Notified : KSEntity
    {
        public int Section { get; set; }
        public int SectionId { get; set; }
        public int TargetSection { get; set; }
        public int TargetId { get; set; }
        public int PackageId { get; set; }
        public bool Copy { get; set; }
        public bool Email { get; set; }
        public bool WebCast { get; set; }
        public bool Fax { get; set; }
        public bool Page { get; set; }
        public bool Printer { get; set; }
        /// <summary>
        /// Udt1 to Udt5 are kept as they stand; their meaning is not defined here.
        /// </summary>
        public bool Udt1 { get; set; }
        public bool Udt2 { get; set; }
        public bool Udt3 { get; set; }
        public bool Udt4 { get; set; }
        public bool Udt5 { get; set; }
        public bool Im { get; set; }
    }
}
