/*
 * An empty processor that derives from IDeprecatedProcessor and adds no behaviour.
 */
using DentalProcessors.Models.Interface;

namespace DentalProcessors
{
	public class BridgeSplitProcessor : IDeprecatedProcessor
	{
		public BridgeSplitProcessor() : base()
		{
		}
	}
}
