/*
 * Lets the user adjust antagonist scan parts through the mesh add/remove step, only in bridge
 * cases and with jaw movement turned off. Applicability needs every try tooth to have a valid
 * tooth number. It also needs a start location on an antagonist part, unless
 * WasSecretlyAddedToWizardHistory is set. FinalizeAction writes each modified part's jaw
 * transformation into its mesh and then warns about any parts that were not moved.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// This class is an action processor that corrects the antagonists of a dental model.
	/// </summary>
	public class CorrectAntagonistProcessor : AddRemoveMeshProcessor
	{
		/// <summary>
		/// Initializes a new instance of the CorrectAntagonistProcessor class.
		/// </summary>
		public CorrectAntagonistProcessor()
			: base()
		{
			ControlTypeName = "DentalProcessorControls.AddRemoveMeshProcessorControl";
			JawMovementAllowed = false;
			NeedsToBeSecretlyAddedToWizard = true;
		}

		/// <summary>
		/// Gets the required reconstruction type.
		/// </summary>
		/// <returns>The required reconstruction type.</returns>
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return ReconstructionType.Bridge;
		}

		/// <summary>
		/// Gets the modified parts.
		/// </summary>
		/// <returns>The modified parts.</returns>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Antagonist);
		}

		/// <summary>
		/// Gets the applicable teeth for the given try teeth.
		/// </summary>
		/// <param name="tryTeeth">The try teeth.</param>
		/// <param name="priority">The priority.</param>
		/// <returns>The applicable teeth.</returns>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// An empty selection is returned as it was given.
			if (tryTeeth.Count == 0)
			{
				return tryTeeth;
			}

			List<Tooth> returnTeeth = new List<Tooth>(tryTeeth);

			for (int toothCounter = 0; toothCounter < returnTeeth.Count; ++toothCounter)
			{
				// A single tooth without a valid number rejects the whole selection.
				if (!returnTeeth[toothCounter].HasValidToothNumber)
				{
					return new List<Tooth>();
				}
			}

			new List<ToothPart>(returnTeeth[0].Jaw.AllPartsOfType(ToothPartType.Antagonist));
			ToothPart selectedPart = StartLocationInfo?.ViewerObject as ToothPart;

			// When the step came through the wizard history flag, the start-location check is
			// skipped, so what was clicked no longer matters.
			if (!WasSecretlyAddedToWizardHistory)
			{
				if (selectedPart == null || selectedPart.PartType != ToothPartType.Antagonist)
				{
					return new List<Tooth>();
				}
			}

			return returnTeeth;
		}

		/// <summary>
		/// Finalizes the action by updating all parts.
		/// </summary>
		public override void FinalizeAction()
		{
			// The parts are listed twice: once to apply their transforms, skipping null entries,
			// and once for the warning.
			foreach (ToothPart part in GetAllPartsToModify(false))
			{
				if (part != null)
				{
					part.ApplyTransformationToMeshUsingJawMatrix();
				}
			}

			ModelAlignmentProcessor.ShowWarningAboutUnmovedParts(new List<ToothPart>(GetAllPartsToModify(false)));
		}
	}
}
