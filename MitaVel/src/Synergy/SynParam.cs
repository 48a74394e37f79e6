/*
 * A KSEntity holding a sequence, section numbers, description, type, an XML string, a body and
 * report and file flags; SynWorkflowDefinition reads its SynXML for IsAggregate.
 */
namespace MitaVel.Synergy
{
    public class SynParam : KSEntity
    {
        public int Sequence { get; set; }
        public int Section { get; set; }
        public int SectionId { get; set; }
        public string SynDescription { get; set; }
        public string SynType { get; set; }
        public string SynXML { get; set; }
        public string  Body { get; set; }
        public bool UseReports { get; set; }
        public bool UseFiles { get; set; }
    }
}
