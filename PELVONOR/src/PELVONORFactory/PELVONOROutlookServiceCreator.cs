/*
 * Builds an Outlook-backed IERSProvider by handing the EmailTransport unchanged, with the stored
 * logger, straight to OutlookMailService, without the field mapping the Gmail creator does.
 */
using KSContracts;
using KSContracts.PELVONOR;
using PrinoNor;
using MitaVel;

namespace PELVONOR.PELVONORFactory
{
    public class PELVONOROutlookServiceCreator : PELVONORServiceCreator
    {
        private readonly IKSLogger _logger;

        public PELVONOROutlookServiceCreator(IKSLogger logger)
        {
            _logger = logger;
        }

        public override IERSProvider CreateProvider(EmailTransport pelvoNorTransport)
        {
            return new OutlookMailService(pelvoNorTransport, _logger);
        }


    }
}
