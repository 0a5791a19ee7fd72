/*
 * Follows the same flow as the situ correction but works on the Waxup part, and refuses teeth
 * carrying inlay width or veneer contact point markings.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class CorrectWaxupProcessor : IProcessor
	{
		public CorrectWaxupProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.CorrectWaxupProcessorControl";
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return ToothPartType.Waxup;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.Waxup;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return new ToothPartTypeCollection(ToothPartType.InlayWidth, ToothPartType.VeneerMesialContactPointMarkings, ToothPartType.VeneerDistalContactPointMarkings);
		}

		public override void FinalizeAction()
		{
			// A tooth with no part to modify yields null and is skipped.
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart partToModify = GetPartToModify(applicableTooth);
				partToModify?.ApplyTransformationToMeshUsingJawMatrix();
			}
		}
	}
}
