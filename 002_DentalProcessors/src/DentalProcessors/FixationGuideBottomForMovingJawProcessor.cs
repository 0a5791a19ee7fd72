/*
 * Fixation guide bottom variant assigned to the upper jaw in dual-jaw cases.
 */
namespace DentalProcessors
{
	public class FixationGuideBottomForMovingJawProcessor : FixationGuideBottomProcessor
	{
		public override DentalData.JawType UsedForJawInDualJawCase
		{
			get
			{
				return DentalData.JawType.Upper;
			}
		}
	}
}
