/*
 * Bone reduction guide top variant assigned to the lower jaw in dual-jaw cases.
 */
namespace DentalProcessors
{
	public class BoneReductionGuideTopForStaticJawProcessor : BoneReductionGuideTopProcessor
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
