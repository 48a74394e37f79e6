/*
 * Declares two members: a KSEntity list for a logged-in user, a selected user and a flag, and a
 * migration call.
 */
using System.Collections.Generic;
using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Applications and folders (KSDAO.KSApplicationsDAO).
    /// </summary>
    public interface IApplicationDAO
    {
        List<KSEntity> GetAlldFolders(int loggedInUserId, int selectedUserId, bool showAllFolders);
        /// <summary>
        /// Returns nothing, so callers get no result to check after the migration.
        /// </summary>
        void MigrateEPakDatabase(List<KSEventPakApplication> eventPakApplication);
    }
}
