using System.Collections.Generic;
using MitaVel.ERS;

namespace KSContracts.PELVONOR
{
    /// <summary>
    /// A mail platform's inbox reader for the Email Response System (Outlook over Graph, Gmail).
    /// ERSModule reads an account's new mail through it and then deletes the processed mail.
    /// </summary>
    public interface IERSProvider
    {
        /// <summary>Reads the mail added since the account's stored history position.</summary>
        PELVONORResponse TrackEmailChanges();

        /// <summary>Removes the given messages from the account's inbox.</summary>
        void DeleteEmails(List<KSInbox> emailsToDelete);
    }
}
