/*
 * Clears the event pak database, reads its information, imports data tables from JSON text and
 * lists warnings by type.
 */
using System.Collections.Generic;
using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Event pak database access (KSDAO.KSEventPakDAO).
    /// </summary>
    public interface IKSEventPakDAO
    {
        void CleanEpakDatabase();
        KSEPak GetEPakInformation();
        List<string> ImportDataTablesToKsEpak(string jsonContent);
        List<string> GetEventPakWarnings(string type);
    }
}
