/*
 * Runs the freeform editing step on AdaptedProstheticBase parts, using the merged-part editing
 * logic and the same module 9 access check. When the action is finalized, it collects each
 * distinct adapted base part that needs an update. Depending on a combined parameter across teeth,
 * it reruns the merge onto the prosthetic base for those parts. This happens under a TruSmile
 * lock, before the base finalization runs.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using static DentalHelperLib.RenderEffectProvider;

namespace DentalProcessors
{
	public class FreeformAdaptedProstheticBaseProcessor : FreeformMergedProcessor
	{
		public FreeformAdaptedProstheticBaseProcessor()
		{
            m_DongleModuleID = 9;
        }

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.wxv follows the same states: 1 forbids all parts after a failed check, and
			// after a pass nothing is forbidden.
			if (Module1.wxv == 0)
			{
				Module1.wxv = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.auog();
					return ToothPartTypeCollection.All;
				}
				Module1.wxv = 2;
			}
			else if (Module1.wxv == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection();
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.AdaptedProstheticBase);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.AdaptedProstheticBase);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.AdaptedProstheticBase);
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void FinalizeAction()
		{
			FreeformOnlyEmergenceProfile = false;
			if (AdditionalMergedPartsThatWereUpdatedInFinalizeAction == null)
			{
				AdditionalMergedPartsThatWereUpdatedInFinalizeAction = new List<ToothPart>();
			}
			List<ToothPart> list = new List<ToothPart>();
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart partToModify = GetPartToModify(applicableTooth);
				// Only parts of type AdaptedProstheticBase that report they need an update are
				// kept, each once even when several teeth share it.
				if (partToModify != null && DoesPartRequireFreeformFinalizationUpdate(partToModify) && partToModify.PartType == ToothPartType.AdaptedProstheticBase && !list.Contains(partToModify))
				{
					list.Add(partToModify);
				}
			}
			if (list.Count > 0)
			{
				using TruSmileTemporaryDisabledLock truSmileTemporaryDisabledLock = new TruSmileTemporaryDisabledLock(GetJaw(), GetScene());
				foreach (ToothPart item in list)
				{
					item.SetProcessorsUsed(typeof(FreeformMergedProcessor));
					// The parameter is combined across all applicable teeth, with the application
					// setting as the default. True merges, and false skips the merge. Null also
					// merges, unless the mesh's "SubObject_TypeString_0" entry already equals the
					// part type name.
					bool? combinedNullableParameterForAllTeeth = IProcessorControl.GetCombinedNullableParameterForAllTeeth(ApplicableTeeth, ConstructionParam.TOTAL_PROSTHESIS_FREEFORM_MERGE_CALLS, Config.ApplicationSettings.TotalProsthesisFreeformMergeCallsRunOnProstheticBase);
					if (combinedNullableParameterForAllTeeth.GetValueOrDefault(true))
					{
						if (!combinedNullableParameterForAllTeeth.HasValue && item.GetMeshData_String("SubObject_TypeString_0") == item.PartType.ToString())
						{
							continue;
						}
						MergePartsProcessor.RunOnProstheticBase(item, bUpdateConstructionCombs: true, this);
					}
				}
			}
			base.FinalizeAction();
		}
	}
}
