/*
 * Modifies a prosthetic antagonist part through the add/remove mesh processor, and when finished
 * bakes the jaw transformation into its mesh. Teeth apply only when all of them have valid tooth
 * numbers. Unless the processor was secretly added to the wizard history, the start location's
 * viewer object must also be a prosthetic antagonist part.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class CorrectAntagonistProcessor : AddRemoveMeshProcessor
	{
		public CorrectAntagonistProcessor()
		{
			this.ControlTypeName = "DentalProcessorControls.AddRemoveMeshProcessorControl";
			this.JawMovementAllowed = false;
			this.NeedsToBeSecretlyAddedToWizard = true;
		}


		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return ReconstructionType.AnatomicModeling;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticAntagonist);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// An empty list is returned as is.
			if (tryTeeth.Count == 0) {
				return tryTeeth;
			}

			List<Tooth> toothList = new List<Tooth>(tryTeeth);
			for (int i = 0; i < toothList.Count; i++) {
				// A single tooth without a valid number rejects the whole list.
				if (!toothList[i].HasValidToothNumber) {
					return new List<Tooth>();
				}
			}
			List<ToothPart> parts = new List<ToothPart>(toothList[0].Jaw.AllPartsOfType(ToothPartType.ProstheticAntagonist));
			ToothPart modelBuilderViewerToothPart = this.StartLocationInfo?.ViewerObject as ToothPart;
			if (!base.WasSecretlyAddedToWizardHistory) {
				if ((modelBuilderViewerToothPart == null) || (modelBuilderViewerToothPart.PartType != ToothPartType.ProstheticAntagonist)) {
					return new List<Tooth>();
				}
			}
			return toothList;
		}

		public override void FinalizeAction()
		{
			// Each modified part gets the jaw matrix applied to its mesh, and the same parts are
			// then passed to the unmoved-parts warning.
			foreach (ToothPart part in this.GetAllPartsToModify(false)) {
				if (part != null) {
					part.ApplyTransformationToMeshUsingJawMatrix();
				}
			}
			ModelAlignmentProcessor.ShowWarningAboutUnmovedParts(new List<ToothPart>(this.GetAllPartsToModify(false)));
		}
	}
}
