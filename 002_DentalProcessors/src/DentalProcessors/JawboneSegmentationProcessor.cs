/*
 * Drives the jawbone segmentation step of implant planning. It decides when the step is offered
 * for a jaw, which automatic segmentation modes the secondary and panoramic views show, and which
 * parts it modifies (the jaw mesh and the jaw bone segmentation). Preparation sets up the
 * segmentation data manager after the base preparation. Finalizing applies each jaw mesh part's
 * transformation to its mesh and axes. A segmentation can be built from byte-buffer models through
 * a threshold-based overload, and wizard auto-accept follows the user's decision flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using DentalBase;

using DentalBaseDotNet;

using DentalConfig;

using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;


using DentalServices;

namespace DentalProcessors;
public partial class JawboneSegmentationProcessor : DicomSegmentationProcessorBase
{
	/// <summary>
	/// Holds two integer thresholds and whether the upper jaw is segmented, stored exactly as
	/// passed in.
	/// </summary>
	public class JawboneSegmentationProcessorParameters
	{
		public int m_Th1;

		public int m_Th4;

		public bool segmentUpper;

		public JawboneSegmentationProcessorParameters(int th1, int th4, bool upper)
		{
			m_Th1 = th1;
			m_Th4 = th4;
			segmentUpper = upper;
		}
	}

	private ImplantPlanningCollisionObject m_toothPartMesh;

	private CTSegmentationToolBoxProcessor m_ctSegmentationToolBoxHelper;

	private unsafe bevectorF1_t* m_Model;

	private bool m_IsSolidCriticalModeEnabled;

	private bool m_UserDecidedToDoBoneSegmentation;

	/// <summary>
	/// Auto-accept on wizard close follows the user's decision, which the constructor sets to
	/// false.
	/// </summary>
	public override bool? GetAutoAcceptOnWizardClose()
	{
		return UserDecidedToDoBoneSegmentation;
	}

	public JawboneSegmentationProcessor()
	{
		m_UserDecidedToDoBoneSegmentation = false;
		ControlTypeName = "DentalProcessorControls.JawboneSegmentationProcessorControl";
	}

	/// <summary>
	/// The base selection runs first, even when the dongle check then returns an empty list. Both
	/// returning branches below hand back the full tryTeeth rather than the base-filtered list;
	/// they differ only in priority. The base priority is kept when the workflow is enabled, the
	/// jaw has no jaw mesh yet, neither jaw's skip flag is set (null counts as not skipped),
	/// planning is not approved and no tooth has a settable implant. Otherwise priority becomes 0
	/// and the step is still offered.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (!DongleActivatorRestrictionT(11))
		{
			return new List<Tooth>();
		}
		if (applicableTeeth.Count != 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.BridgeUpdate)
		{
			Jaw jaw = applicableTeeth[0].Jaw;
			List<ToothPart> list = jaw.AllPartsOfType(ToothPartType.JawMesh);
			bool flag = false;
			foreach (Tooth item in applicableTeeth)
			{
				// Set as soon as any applicable tooth has both an implant type from the to-be-set
				// list and an actual implant.
				if (item != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(item.ImplantType) && DentalHelperLib.ImplantPlanningHelper.HasImplant(item))
				{
					flag = true;
					break;
				}
			}
			if (ApplicationSettingsProviderImplantPlanning.Instance.EnableJawBoneSegmentationWorkflow && list.Count <= 0 && !jaw.ImplantPlanningData.LowerJawBoneSegmentationWasSkippedByUser.GetValueOrDefault() && !jaw.ImplantPlanningData.UpperJawBoneSegmentationWasSkippedByUser.GetValueOrDefault() && GetCurrentInspectionModeState(jaw) != InspectionModeState.BridgeUpdate && !jaw.ImplantPlanningData.PlanningIsApproved && !flag)
			{
				return tryTeeth;
			}
			priority = 0;
			return tryTeeth;
		}
		return new List<Tooth>();
	}

	/// <summary>
	/// Standard layout shows axial and coronal auto segmentation; the panoramic layout below uses
	/// panoramic and sagittal instead.
	/// </summary>
	public override List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationMode()
	{
		List<VoxelationObject.VisualizationMode> visualizationModes = new List<VoxelationObject.VisualizationMode>();
		visualizationModes.Add(VoxelationObject.VisualizationMode.Autosegmentation_Axial);
		visualizationModes.Add(VoxelationObject.VisualizationMode.Autosegmentation_Coronal);
		return visualizationModes;
	}

	public override List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationModePanoramic()
	{
		List<VoxelationObject.VisualizationMode> visualizationModes = new List<VoxelationObject.VisualizationMode>();
		visualizationModes.Add(VoxelationObject.VisualizationMode.Autosegmentation_Panoramic);
		visualizationModes.Add(VoxelationObject.VisualizationMode.Autosegmentation_Sagital);
		return visualizationModes;
	}

	public override bool IsAvailableInImplantPlanning
	{
		get
		{
			return true;
		}
	}

	public override List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets
	{
		get
		{
			return ImplantPlanningVisualizationPresetSet.MainWindowsPresetButtonsSetForJawboneSegmentationProcessor4;
		}
	}

	public bool UserDecidedToDoBoneSegmentation
	{
		get
		{
			return m_UserDecidedToDoBoneSegmentation;
		}
		set
		{
			m_UserDecidedToDoBoneSegmentation = value;
		}
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		return new ToothPartTypeCollection(ToothPartType.JawMesh, ToothPartType.JawBoneSegmentation);
	}

	/// <summary>
	/// The data manager is initialized only after base preparation, and it must exist before any
	/// segmentation operation reaches it.
	/// </summary>
	public override void PrepareAction()
	{
		base.PrepareAction();
		InitializeVoxelationDicomSegmentationDataManager();
	}

	/// <summary>
	/// Runs after base finalization, applying each jaw mesh part's stored transformation to its
	/// mesh and axes.
	/// </summary>
	public override void FinalizeAction()
	{
		base.FinalizeAction();
		foreach (ToothPart jawMesh in GetJaw().AllPartsOfType(ToothPartType.JawMesh))
		{
			jawMesh.ApplyTransformationToMeshAndToothPartAxes();
		}
	}

	public override void UndoAction()
	{
		base.UndoAction();
	}

	/// <summary>
	/// The byte-buffer models are turned into a native model first, then passed with the threshold
	/// to the pointer-based overload.
	/// </summary>
	public unsafe void CreateSegmentation(IEnumerable<ReadOnlyMemory<byte>> models, float threshold)
	{
		bevectorF1_t* model = LoadRemoteSegmentationModel(models);
		CreateSegmentation(model, threshold);
	}

	public unsafe void ForceDirtyRegionUpdate()
	{
		m_voxelationDicomSegmentationDataManager.GetSegmentation()->forceDirtyRegionUpdate();
	}

	public bool IsSolidCriticalModeEnabled()
	{
		return m_IsSolidCriticalModeEnabled;
	}

	/// <summary>
	/// The first two critical colors are transparent, so only the third level shows, in the
	/// configured sinus segmentation color.
	/// </summary>
	public override void SetCriticalColorTheme(DicomScan dicomScan)
	{
		Color transparent = Color.Transparent;
		Color color = Config.ColorParams.GetColor("Dicom.SinusSegmentation.Color");
		dicomScan.SetCriticalColorScheme(transparent, transparent, color);
	}
}
