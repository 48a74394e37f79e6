/*
 * Fetches an event definition by lookup string and saves one, the save returning an int.
 */
using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Event definitions (KSDAO.KSEventDAO).
    /// </summary>
    public interface IKSEventDAO
    {
        EventDefinition GetEventDefinitionByLookup(string lookup);
        int SaveEventDefinition(EventDefinition eventDef);
    }
}
