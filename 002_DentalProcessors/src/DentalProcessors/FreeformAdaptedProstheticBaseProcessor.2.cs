/*
 * Restricts a merged freeform step to the CoreBoneTransparent part and, when the action finishes,
 * re-merges qualifying parts onto the prosthetic base. GetForbiddenParts gates all parts behind a
 * one-time check whose state stays in Module1.prm. FinalizeAction gathers distinct parts that need
 * freeform finalization and merges each through MergePartsProcessor.RunOnProstheticBase while the
 * TruSmile render effect is disabled. It then hands control to the base finalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalHelperLib.Graphics;
using WF = System.Windows.Forms;

namespace DentalProcessors
{
	public class FreeformAdaptedProstheticBaseProcessor : FreeformMergedProcessor
	{
		public FreeformAdaptedProstheticBaseProcessor()
		{
			try
			{
				m_DongleModuleID = 9;
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.prm works as a state flag: 0 runs the check once after setting 1; a pass
			// sets 2 and falls through to an empty collection; a failure calls Module1.anit and
			// forbids All. Since 1 stays set after a failure, later calls return All without
			// checking again.
			if (Module1.prm == 0) { Module1.prm = 1; if (!Module1.DongleActivatorCheckSyncT(9, 0)) { Module1.anit(); return ToothPartTypeCollection.All; } Module1.prm = 2; }
			else if (Module1.prm == 1) { return ToothPartTypeCollection.All; }
			return new ToothPartTypeCollection();
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.CoreBoneTransparent);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.CoreBoneTransparent);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.CoreBoneTransparent);
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void FinalizeAction()
		{
			FreeformOnlyEmergenceProfile = false;
			
			// Ensures the list exists before the merge calls below, which are handed this
			// processor.
			if (AdditionalMergedPartsThatWereUpdatedInFinalizeAction == null)
			{
				AdditionalMergedPartsThatWereUpdatedInFinalizeAction = new List<ToothPart>();
			}
			
			// Collects each qualifying part once, so a part returned for two teeth is not merged
			// twice.
			List<ToothPart> lt = new List<ToothPart>();
			foreach (Tooth t in ApplicableTeeth)
			{
				var p = GetPartToModify(t);
				if (p != null && DoesPartRequireFreeformFinalizationUpdate(p) && p.PartType == ToothPartType.CoreBoneTransparent && !lt.Contains(p))
				{
					lt.Add(p);
				}
			}
			
			if (lt.Count > 0)
			{
				// The lock covers the whole loop, so rendering stays disabled across all merges,
				// and it is disposed even if a merge throws.
				using (var td = new RenderEffectProvider.TruSmileTemporaryDisabledLock(GetJaw(), GetScene()))
				{
				foreach (ToothPart p in lt)
				{
					p.SetProcessorsUsed(typeof(FreeformMergedProcessor));
					var res = IProcessorControl.GetCombinedNullableParameterForAllTeeth(ApplicableTeeth, ConstructionParam.Eload, Config.ApplicationSettings.TotalProsthesisFreeformMergeCallsRunOnProstheticBase);
					// True or null merges the part and false skips it. With null, a part is also
					// skipped when its SubObject_TypeString_0 mesh string already equals its part
					// type name, e.g. a CoreBoneTransparent part tagged "CoreBoneTransparent".
					if (res ?? true)
					{
						if (res == null && p.GetMeshData_String("SubObject_TypeString_0") == p.PartType.ToString())
						{
							continue;
						}
						//merge and track this part as updated in finalization action
						MergePartsProcessor.RunOnProstheticBase(p, true, this);
					}
				}
				}
			}
			
			// Runs after the merges, so base finalization sees the updated parts.
			base.FinalizeAction();
		}
	}
}
