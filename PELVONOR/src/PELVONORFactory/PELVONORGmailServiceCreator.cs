/*
 * Builds a Gmail-backed IERSProvider by copying fields from the generic EmailTransport into a
 * Gmail-specific transport object, then passing it with the logger stored at construction to
 * GmailMailService.
 */
using KSContracts;
using KSContracts.PELVONOR;
using PrinoNor;
using MitaVel;
using MitaVel.ERS;

namespace PELVONOR.PELVONORFactory
{
    public class PELVONORGmailServiceCreator : PELVONORServiceCreator
    {
        private readonly IKSLogger _logger;

        public PELVONORGmailServiceCreator(IKSLogger logger)
        {
            _logger = logger;
        }

        public override IERSProvider CreateProvider(EmailTransport pelvoNorTransport)
        {
            // LoginName fills both LoginName and AccountName. Some fields are renamed on the way:
            // TenantId becomes TenantGuid, PopDelete becomes DeleteMessage and Poprefuseatt
            // becomes RefuseAttachments, so a field added to the transport must also be mapped
            // here.
            PELVONORTranportGmail gmailTransport = new PELVONORTranportGmail()
            {
                AccessToken = pelvoNorTransport.AccessToken,
                RefreshToken = pelvoNorTransport.RefreshToken,
                LoginName = pelvoNorTransport.LoginName,
                TenantGuid = pelvoNorTransport.TenantId,
                AccountName = pelvoNorTransport.LoginName,
                AccountId = pelvoNorTransport.Id,
                History = pelvoNorTransport.History,
                ClientId = pelvoNorTransport.ClientId,
                ClientSecret = pelvoNorTransport.ClientSecret,
                DeleteMessage = pelvoNorTransport.PopDelete,
                RefuseAttachments = pelvoNorTransport.Poprefuseatt,
                OAUTH2MessageFormat = pelvoNorTransport.OAUTH2MessageFormat
            };
            // Each call builds a new service; nothing is cached.
            return new GmailMailService(gmailTransport, _logger);
        }




    }
}
