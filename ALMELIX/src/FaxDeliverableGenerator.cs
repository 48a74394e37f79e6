using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;

namespace ALMELIX
{
    /// <summary>
    /// Generator for fax deliverables; producing one creates no record (nothing creates this generator
    /// and no deliverable type names faxes).
    /// </summary>
    public class FaxDeliverableGenerator : DeliverableGeneratorBase
    {
        public override void GenerateDeliverable(SubscriberBase Subscriber)
        {
        }
    }
}
