/*
 * Places a single tooth model as part of backward implant planning. It is gated by dongle module
 * 11, and a setting controls whether it appears in the wizard. Once preparation has recorded a
 * tooth, tooth selection returns only that tooth. Preparation applies the standard CAD view
 * arrangement and this processor's viewer visibilities. The input parts are the backward planning
 * requirements without the tooth model, implant screws are forbidden, and tooth model parts are
 * what it modifies. Finalizing stores the current view arrangement when saving is enabled.
 */
using System.Collections.Generic;

using DentalBase;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors;
public class LoadSingleToothmodelForBackwardPlanningProcessor : LoadSingleToothmodelProcessorNew
{
	/// <summary>
	/// Null until PrepareAction records the first applicable tooth; after that it short-circuits
	/// tooth selection.
	/// </summary>
	private Tooth _lastUsedTooth;

	/// <summary>
	/// Turns off the high-priority-only display flags and the forced continuation with the other
	/// jaw.
	/// </summary>
	public LoadSingleToothmodelForBackwardPlanningProcessor()
	{
        _lastUsedTooth = null;
        m_DongleModuleID = 11;
		ControlTypeName = "DentalProcessorControls.LoadSingleToothmodelProcessorNewControl";
		ShowOnlyIfHighPriority = false;
		ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = false;
		ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
	}

	public override bool IsAvailableInImplantPlanning
	{
		get
		{
			if (!ApplicationSettingsProviderImplantPlanning.Instance.ShowLoadSingleToothmodelProcessorNewInWizardWhenPossible)
			{
				return false;
			}
			return true;
		}
	}

	public Tooth LastUsedTooth
	{
		get
		{
			return _lastUsedTooth;
		}
		set
		{
			_lastUsedTooth = value;
		}
	}

	/// <summary>
	/// A placement counts as valid when at least one of the mesial or distal segmented neighbors is
	/// present.
	/// </summary>
	public override bool HasValidModelToothPlacement
	{
		get
		{
			if (MesialSegmented == null && DistalSegmented == null)
			{
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// The list must be non-empty, and its first tooth must have a jaw with teeth and planning data
	/// that is not in bridge update state. Once a tooth has been used, it is returned alone
	/// whatever the input is. Candidates are the input teeth, sorted along the jaw, that carry at
	/// least one part required for single tooth placement.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		if (!DongleActivatorRestrictionT(11))
		{
			return new List<Tooth>();
		}
		if (tryTeeth != null && tryTeeth.Count != 0 && tryTeeth[0] != null && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.Teeth != null && tryTeeth[0].Jaw.ImplantPlanningData != null && tryTeeth[0].Jaw.ImplantPlanningData.CurrentInspectionModeState != InspectionModeState.BridgeUpdate)
		{
			if (LastUsedTooth != null)
			{
				return new List<Tooth> { LastUsedTooth };
			}
			List<Tooth> candidateTeeth = new List<Tooth>();
			foreach (Tooth item in ToothSorter.GetSortedTeethAlongJaw(tryTeeth))
			{
				if (item.GetPartsOfTypes(ToothPartTypeCollection.RequiredToothPartsForSingleToothPlacementForBackwardPlanning).Count > 0)
				{
					candidateTeeth.Add(item);
				}
			}
			// If any tooth anywhere in the jaw, not only among the inputs, has an implant mirror
			// part, the candidates go through the base filter and are returned with priority 0.
			if (tryTeeth.Count > 0 && tryTeeth[0].Jaw != null)
			{
				foreach (Tooth tooth in tryTeeth[0].Jaw.Teeth)
				{
					if (tooth.GetPartByType(ToothPartType.ImplantMirror) != null)
					{
						candidateTeeth = base.GetApplicableTeeth(candidateTeeth, ref priority);
						priority = 0;
						return candidateTeeth;
					}
				}
			}
			// A candidate is preferred when it has no tooth model part, no fake tooth helper, and
			// a construction parameter greater than 0; a value of 0 or below excludes it.
			List<Tooth> preferredTeeth = new List<Tooth>();
			foreach (Tooth candidate in candidateTeeth)
			{
				bool cervicalBoundaryNotAboveMedial = candidate.GetConstructionParam(ConstructionParam.UTD_ShortCervicalBoundaryPosAboveMedialBoundary, false) <= 0.0;
				if (candidate.GetPartsOfTypes(ToothPartTypeCollection.ToothModelToothPartTypes).Count <= 0 && candidate.GetPartByType(ToothPartType.FakeToothHelper) == null && !cervicalBoundaryNotAboveMedial)
				{
					preferredTeeth.Add(candidate);
				}
			}
			if (preferredTeeth.Count > 0)
			{
				preferredTeeth = base.GetApplicableTeeth(preferredTeeth, ref priority);
				if (preferredTeeth.Count > 0)
				{
					// Lower extended tooth numbers give higher priority. For example, with
					// HighPriority 100 and an extended number of 14, priority is 86.
					priority = HighPriority - ToothSorter.TOOTH_NUMBER_TO_EXTENDED(preferredTeeth[0].ToothNumber);
					return preferredTeeth;
				}
			}
			// Fallback when no preferred tooth survives the base filter: all candidates are
			// base-filtered and offered with priority 0.
			candidateTeeth = base.GetApplicableTeeth(candidateTeeth, ref priority);
			priority = 0;
			return candidateTeeth;
		}
		return new List<Tooth>();
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		return new ToothPartTypeCollection(ToothPartType.ImplantScrew);
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		// Builds a fresh collection from the backward planning requirements without ToothModel,
		// since tooth model parts are what this step modifies.
		ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
		ToothPartTypeCollection requiredToothPartsForBackwardPlanning = ToothPartTypeCollection.RequiredToothPartsForBackwardPlanning;
		toothPartTypeCollection.AddRange(requiredToothPartsForBackwardPlanning.Minus(ToothPartType.ToothModel));
		return toothPartTypeCollection;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		return ToothPartTypeCollection.ToothModelToothPartTypes;
	}

	/// <summary>
	/// Does nothing without a jaw. The view arrangement is set before base preparation.
	/// LastUsedTooth is recorded before base preparation too, so any later tooth selection returns
	/// only that tooth. The processor visibilities are applied last.
	/// </summary>
	public override void PrepareAction()
	{
		if (GetJaw() != null)
		{
			ImplantPlanningVisualizationPreset arrangementPreset = ImplantPlanningVisualizationPreset.StandardCAD;
			ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, arrangementPreset);
			List<Tooth> applicableTeeth = ApplicableTeeth;
			LastUsedTooth = applicableTeeth[0];
			base.PrepareAction();
			ViewerObjectVisibilities processorVisibilities = ViewerObjectVisibilities.LoadSingleToothmodelForBackwardPlanningProcessorVisibilities;
			ToothPartTypeCollection visibleViewerObjects = ToothPartTypeCollection.VisibleInLoadSingleToothModelPlacementForBackwardPlanningProcessor;
			ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), visibleViewerObjects, processorVisibilities);
		}
	}

	public override void FinalizeAction()
	{
		base.FinalizeAction();
		// The arrangement is saved only when saving is enabled and secondary views may be opened.
		if (ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews)
		{
			ImplantPlanningVisualizationPreset currentImplantPlanningVisualizationPreset = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset;
			ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(ProcessorName, currentImplantPlanningVisualizationPreset);
		}
	}

	public override void UndoAction()
	{
		base.UndoAction();
	}

	/// <summary>
	/// Reapplies the jaw's viewer object visibilities with no processor-specific part collection.
	/// </summary>
	public void ResetAndRestoreVisualizationModeAndSceneObjectVisibilities()
	{
		ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), null);
	}
}
