/*
 * Turns reduced or temporary reconstruction types on the selected teeth into their anatomic
 * counterparts. It requires the reduced reconstruction type, forbids reduced parts and reports no
 * modified parts. FinalizeAction can ask the user to confirm, listing the tooth numbers, before
 * base finalization. FinalizeActionForTooth records the first prior type, maps the current type,
 * and logs a session event when it changed.
 */
using System;
using System.Linq;
using System.Windows;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class SwitchToAnatomicProcessor : IProcessor
	{
		public SwitchToAnatomicProcessor()
		{
			this.ControlTypeName = null;
		}


		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.None;
			return result;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			ReconstructionTypeCollection result = new ReconstructionTypeCollection(ReconstructionTypeCollection.Reduced);
			return result;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartTypeCollection.ReducedParts);
			return result;
		}

		public bool DoNotShowMessagebox
		{
			get
			{
				return this._DoNotShowMessagebox;
			}
			set
			{
				this._DoNotShowMessagebox = value;
			}
		}

		public override void FinalizeAction()
		{
			// Each number is followed by a space, for example "11 12 ", so the list sits between
			// the two translated halves.
			string toothNumbers = "";
			foreach (Tooth tooth in this.ApplicableTeeth)
			{
				toothNumbers = toothNumbers + tooth.ToothNumberForDisplay + " ";
			}
			if (!this.DoNotShowMessagebox)
			{
				string title = ConfigBase.Translation["SwitchReconstructionType"];
				string messageTail = ConfigBase.Translation["ReallySwitchToAnatomic2"];
				string messageHead = ConfigBase.Translation["ReallySwitchToAnatomic1"];
				string messageBoxText = messageHead + toothNumbers + messageTail;
				// Any answer other than Yes cancels the switch before base finalization runs.
				if (SolverenMessageBox.Show(messageBoxText, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					return;
				}
			}
			base.FinalizeAction();
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
			// Only the first prior type is kept, so later switches do not overwrite it.
			if (t.RemovedReconstructionType == null)
			{
				t.RemovedReconstructionType = new ReconstructionType?(t.ReconstructionType);
			}
			ReconstructionType reconstructionType = t.ReconstructionType;
			switch (t.ReconstructionType)
			{
			case ReconstructionType.AnatomicTemporaryCrownWithPonticBeforePreparation:
				t.ReconstructionType = ReconstructionType.AnatomicTemporaryCrown;
				break;
			case ReconstructionType.PreparationBridgeAnatomicTemporaryCrownWithPonticBeforePreparation:
				t.ReconstructionType = ReconstructionType.PreparationBridgeAnatomicTemporaryCrown;
				break;
			// Restores a remembered Maryland bridge variant; any other history becomes the
			// ultimate preparation bridge.
			case ReconstructionType.PreparedBridgeAnatomicTemporaryCrown:
				if (t.RemovedReconstructionType != null && t.RemovedReconstructionType == ReconstructionType.PreparedMarylandBridgeProcessor)
				{
					t.ReconstructionType = ReconstructionType.PreparedMarylandBridgeProcessor;
				}
				else if (t.RemovedReconstructionType != null && t.RemovedReconstructionType == ReconstructionType.PreparedMarylandBridgeCoveringIncisalProcessor)
				{
					t.ReconstructionType = ReconstructionType.PreparedMarylandBridgeCoveringIncisalProcessor;
				}
				else
				{
					t.ReconstructionType = ReconstructionType.PreparationBridgeBridgeUltimate;
				}
				break;
			case ReconstructionType.ReducedShoulderCoveringOcclusal:
				t.ReconstructionType = ReconstructionType.ReducedShoulder;
				break;
			case ReconstructionType.EggAtomicReductionForNoPez:
				t.ReconstructionType = ReconstructionType.ReducedWithWax;
				break;
			case ReconstructionType.PreparedBridgeAnatomicTemporaryCrownWithPonticBeforePreparation:
				t.ReconstructionType = ReconstructionType.AnatomicTemporaryCrown;
				break;
			}
			// Types without a case stay unchanged, and no event is logged for them.
			if (reconstructionType != t.ReconstructionType)
			{
				ErrorReporting.AddSessionEvent(string.Concat(new string[]
				{
					"SwitchToAnatomicReconstructionType(Tooth",
					t.ToothNumber.ToString(),
					", Old=",
					reconstructionType.ToString(),
					", New=",
					t.ReconstructionType.ToString(),
					")"
				}));
			}
			GC.KeepAlive(this);
		}

    // Fields
    private bool _DoNotShowMessagebox;
}
}
