using MitaVel.Synergy;

namespace WelraBex.Entities
{
    /// <summary>
    /// A Synergy server (URL, user, password) plus one entity lookup: entity name, a single filter
    /// term (PropName PropOperation PropValue) and paging. PageSize -1 asks for nothing, 0 for all.
    /// </summary>
    public class SynergyWorkflowDef : SynServer
    {
        public string EntityName { get; set; }
        public string PropName { get; set; }
        public string PropValue { get; set; }
        public string PropOperation { get; set; }
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
    }
}
