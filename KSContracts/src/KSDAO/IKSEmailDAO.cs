/*
 * Reads package attachments, messages and report counts, and records an e-mail's status with a
 * message.
 */
using System.Collections.Generic;
using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// E-mail rows, their packages and attachments (KSDAO.EmailDAO).
    /// </summary>
    public interface IKSEmailDAO
    {
        List<Attachment> GetPackageAttachments(int id);
        void UpdateEmailStatus(Email email, string message);
        string GetEmailMessage(int packageId);
        int GetReportsCount(Package package);
        /// <summary>
        /// Callers may pass only sectionId, since packageId then defaults to 0.
        /// </summary>
        List<FileDefinition> GetExistingAttachments(int sectionId, int packageId = 0);
    }
}
