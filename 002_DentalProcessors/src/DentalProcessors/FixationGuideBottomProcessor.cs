/*
 * Reuses the surgical guide bottom processor for fixation guides by pointing it at the jaw's
 * fixation guide design information and naming DesignedFixationGuide as the result part. Its
 * modified-part list is narrower than the base list: only the fixation guide, the guide bottom and
 * the extracted base mesh.
 */
using DentalData;
namespace DentalProcessors
{
	public class FixationGuideBottomProcessor : SurgicalGuideBottomProcessor
	{
		public override ToothPartType GuideDesignResultPartType
		{
			get
			{
				return ToothPartType.DesignedFixationGuide;
			}
		}

		public override SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
		{
			// Returns null when the jaw or its surgical guide data is missing, so callers must
			// handle that case.
			if (jaw != null && jaw.SurgicalGuideData != null)
			{
				SurgicalGuideData.SurgicalGuideDesignInformationManipulator fixationGuideDesignInformation = jaw.SurgicalGuideData.FixationGuideDesignInformation;
				System.GC.KeepAlive(this);
				return fixationGuideDesignInformation;
			}
			System.GC.KeepAlive(this);
			return null;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.DesignedFixationGuide, ToothPartType.SurgicalGuideBottom, ToothPartType.ExtractedBaseMesh);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}
	}
}
