/*
 * Runs the freeform editing step for ProstheticBase parts, with access tied to dongle module 9.
 * GetForbiddenParts and GetApplicableTeeth each keep their own Module1 state field, so each runs
 * the dongle check only once. After a failed check, one forbids every part and the other returns
 * no teeth. When access is granted, AdaptedProstheticBase parts are forbidden and the sliders map
 * to prosthetic-base construction parameters.
 */
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
	public class FreeformProstheticBaseProcessor : FreeformProcessor
	{
		public FreeformProstheticBaseProcessor()
		{
			ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
			ModifiesOnlyOnePart = true;
			MultithreadAction = false;
			JawMovementAllowed = true;
			m_UndoRedoControlInformation = new DentalHelperLib.UndoRedoControlInformation();
            m_DongleModuleID = 9;
		}

		/// <summary>
		/// Empty; both Dispose branches call it before the base Dispose.
		/// </summary>
		private void ReleaseResources()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			try
			{
				ReleaseResources();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.wxx is 0 before the first call and 1 while the check runs. It stays 1 if the
			// check fails, so later calls also forbid everything; after a pass it is 2.
			if (Module1.wxx == 0)
			{
				Module1.wxx = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.auog();
					return ToothPartTypeCollection.All;
				}
				Module1.wxx = 2;
			}
			else if (Module1.wxx == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection(ToothPartType.AdaptedProstheticBase);
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticBase, ToothPartType.ProstheticBaseGum);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticBase);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticBase);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// Same pattern with the separate field Module1.wxw: after a failed check, every call
			// returns an empty list instead of asking the base.
			if (Module1.wxw == 0)
			{
				Module1.wxw = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.auog();
					return new List<Tooth>();
				}
				Module1.wxw = 2;
			}
			else if (Module1.wxw == 1)
			{
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		public override DentalData.ConstructionParam GetConstructionParam(SliderType type)
		{
			// Volume maps to the base position, Size to the size scale, and any other slider to
			// the visible scale.
			return type switch
			{
				SliderType.Volume => ConstructionParam.PROSTHETIC_BASE_POSITION_HZ, 
				SliderType.Size => ConstructionParam.PROSTHETIC_BASE_SIZE_SCALE_ORDINARY, 
				_ => ConstructionParam.PROSTHETIC_BASE_VISIBLE_SCALE_ORDINARY, 
			};
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			// Adds the merge-calls parameter to whatever the base reports, because the
			// adapted-base step reads it to decide whether to merge.
			ConstructionParamCollection modifiedConstructionParameters = base.GetModifiedConstructionParameters();
			modifiedConstructionParameters.Add(ConstructionParam.TOTAL_PROSTHESIS_FREEFORM_MERGE_CALLS);
			return modifiedConstructionParameters;
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}
	}
}
