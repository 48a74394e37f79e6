using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;

namespace ALMELIX
{
    /// <summary>
    /// Declares no members of its own, so all behaviour comes from DeliverableGeneratorBase.
    /// </summary>
    public class FaxDeliverableGenerator : DeliverableGeneratorBase
    {
    }
}
