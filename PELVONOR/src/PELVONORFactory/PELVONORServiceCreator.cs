/*
 * Abstract factory base: each subclass turns an EmailTransport into a provider.
 */
using KSContracts.PELVONOR;
using MitaVel;

namespace PELVONOR.PELVONORFactory
{
    public abstract class PELVONORServiceCreator
    {
        public abstract IERSProvider CreateProvider(EmailTransport PELVONORTransport);
    }

}
