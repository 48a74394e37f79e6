/*
 * Placeholder generator whose GenerateDeliverable accepts a subscriber and does nothing.
 */
namespace ALMELIX
{
	public class ChartDeliverableGenerator : DeliverableGeneratorBase
	{
		public override void GenerateDeliverable(MitaVel.SubscriberBase Subscriber)
		{
		}
	}
}
