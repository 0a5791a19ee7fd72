/*
 * Applies the jaw-matrix transformation to the Situ part of each applicable tooth when the action
 * finalizes. The Situ part is both the input and the modified part. Application settings and
 * per-part mesh-data flags can lower the priority for a single tooth. A further setting lowers it
 * for the whole selection.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class CorrectSituProcessor : IProcessor
	{
		public CorrectSituProcessor()
		{
			// constructed becomes true only after every setup line has run; if one throws, the finally
			// block disposes the half-built object before the exception leaves the constructor.
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.CorrectSituProcessorControl";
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
			return ToothPartType.Situ;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.Situ;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t != null)
			{
				List<ToothPart> allPartsByType = t.GetAllPartsByType(ToothPartType.Situ);
				if (allPartsByType != null && allPartsByType.Count == 1)
				{
					// Priority drops to 0 only when the tooth has exactly one Situ part, the
					// wizard setting is off and that part's CreatedByProvisionalCrown mesh data is
					// positive.
					if (!DentalData.Config.ApplicationSettings.ShowCorrectSituInWizardForProvisionalCrownSitus && allPartsByType[0].GetMeshData_Int("CreatedByProvisionalCrown") > 0L)
					{
						toothPriority = 0;
					}
					if (DentalData.Config.ApplicationSettings.DentalProjectLoadToothModelsSuppressCorrectSitu && allPartsByType[0].GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader") > 0L)
					{
						toothPriority = 0;
					}
				}
			}
			// Always null, so the only effect of this override is the priority change above.
			return null;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (!DentalData.Config.ApplicationSettings.ShowCorrectSituInWizard)
			{
				// With the wizard setting off, priority is zeroed even though the base result is
				// still returned.
				priority = 0;
			}
			return applicableTeeth;
		}

		public override void FinalizeAction()
		{
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart partToModify = GetPartToModify(applicableTooth);
				partToModify?.ApplyTransformationToMeshUsingJawMatrix();
			}
		}
	}
}
