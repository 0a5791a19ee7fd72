/*
 * Fixation guide bottom variant assigned to the lower jaw in dual-jaw cases.
 */
namespace DentalProcessors
{
	public class FixationGuideBottomForStaticJawProcessor : FixationGuideBottomProcessor
	{
		public override DentalData.JawType UsedForJawInDualJawCase
		{
			get
			{
				return DentalData.JawType.Lower;
			}
		}
	}
}
