/*
 * Adapts multi-tooth segmentation to orthodontic work: it segments into ortho segmented tooth
 * parts, reads preparation and cast stump parts, and can add a gingiva part type chosen by a
 * setting. IsApplicableTooth filters single teeth by jaw, mode, reconstruction type and virtual
 * extraction settings. GetApplicableTeeth splits the base result into upper and lower jaws and
 * returns one jaw at a time, preferring a jaw that still has unsegmented teeth. When
 * _workingOnUpperJaw is set, it pins both methods to one jaw, and several exo-ortho settings lower
 * the wizard priority to 0.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DentalData;
using static DentalData.Config;

public class OrthoToothSegmentationProcessor : MultiToothSegmentationProcessor
{
	public OrthoToothSegmentationProcessor() : base()
	{
		bool succeeded = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.Ortho.OrthoToothSegmentationProcessorControl";
			m_DongleModuleID = 0;
			succeeded = true;
		}
		finally
		{
			if (!succeeded)
			{
				base.Dispose(true);
			}
		}
	}

	private void OnDestroy()
	{
		OnFinalize();
	}

	private void OnFinalize()
	{
	}

	public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
	{
		// Returns false only when neither flag is set; either one enables the processor.
		if (!DentalProcessorDLL.ExoOrthoSupported && !DentalProcessorDLL.OrthoStudyModelAllowed)
		{
			GC.KeepAlive(this);
			return false;
		}
		return true;
	}

	public override ToothPartTypeCollection GetSegmentedToothPartTypes()
	{
		return new ToothPartTypeCollection(ToothPartType.TT_OrthoSegmentedTooth);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public override bool HasSegmentedToothPart(Tooth t)
	{
		return GetSegmentedToothPart(t) != null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool HasSegmentedToothPartForWizardPriorityCheck(Tooth t)
	{
		// In exo-ortho mode with that allowance set, a tooth carrying ortho gingiva counts as segmented
		// for priority checks, even without a segmented part.
		if (ApplicationSettings.ExoOrthoMode && ApplicationSettings.ExoOrthoModeAllowWithoutOrthoSegmentedTooth && t[ToothPartType.TT_OrthoGingiva] != null)
		{
			GC.KeepAlive(this);
			return true;
		}
		return GetSegmentedToothPart(t) != null;
	}

	/// <summary>
	/// Returns false to exclude a tooth and null to leave the decision open; it never returns true,
	/// and a null tooth yields null.
	/// </summary>
	public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		VirtualExtractionInWizardMode extractionMode;
		VirtualExtractionOrCopyInWizardMode extractionOrCopyMode;
		if (t != null)
		{
			// With a jaw pinned, a tooth whose side is unknown is rejected along with teeth from
			// the other jaw.
			if (this._workingOnUpperJaw.HasValue)
			{
				bool? isUpper = t.IsUpper;
				if (!isUpper.HasValue || isUpper.Value != this._workingOnUpperJaw.Value)
				{
					GC.KeepAlive(this);
					return false;
				}
			}
			if (!ApplicationSettings.ExoOrthoMode && !ApplicationSettings.OrthoMode && !ApplicationSettings.OrthoModeAllowForRestorative)
			{
				GC.KeepAlive(this);
				return false;
			}
			// A tooth with the default reconstruction type is left undecided rather than rejected.
			if (t.ReconstructionType == default(ReconstructionType))
			{
				GC.KeepAlive(this);
				return null;
			}
			// A tooth already segmented, with gingiva if required, gets priority 0 but still goes
			// through the checks below.
			if (this.HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
			{
				toothPriority = 0;
			}
			extractionOrCopyMode = t.GetConstructionParamAsEnum<VirtualExtractionOrCopyInWizardMode>(ConstructionParam.VirtualExtractionOrCopyInWizardMode, default(VirtualExtractionOrCopyInWizardMode));
			extractionMode = t.GetConstructionParamAsEnum<VirtualExtractionInWizardMode>(ConstructionParam.VirtualExtractionInWizardMode, default(VirtualExtractionInWizardMode));
			// A negative value in either extraction mode rejects the tooth outright.
			if (extractionOrCopyMode >= 0 && extractionMode >= 0)
			{
				// With both modes at 0, a missing tooth marked for pre-prosthetics is rejected; a
				// positive value in either mode keeps it.
				if (t.ReconstructionType == ReconstructionType.RT_MissingToothMarkedForPreProsthetics && extractionOrCopyMode <= 0 && extractionMode <= 0)
				{
					GC.KeepAlive(this);
					return false;
				}
				// A pontic that is not expected to have a segmentable tooth is rejected unless one
				// of the modes is positive.
				if (!ReconstructionTypeCollection.TeethReconstructionTypesWhereASegmentableToothInTheScanDataIsExpected.Contains(t.ReconstructionType) && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && extractionOrCopyMode <= 0 && extractionMode <= 0)
				{
					GC.KeepAlive(this);
					return false;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return false;
			}
		}
		return null;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// Uses the same mode gate as IsApplicableTooth, and also rejects an empty base result.
		if ((!ApplicationSettings.ExoOrthoMode && !ApplicationSettings.OrthoMode && !ApplicationSettings.OrthoModeAllowForRestorative) || applicableTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		if (!DentalProcessorDLL.OrthoVirtualSetupAllowed && !DentalProcessorDLL.ExoOrthoSupported)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		// The value that priority receives when a jaw with unsegmented teeth is returned.
		int wizardPriority = HighPriority;
		// Outside ortho mode, only exo-ortho mode continues: a segmentation setting of 0 or less
		// blocks, and 1 or less drops priority to 0 when computing for the wizard.
		if (!ApplicationSettings.OrthoMode)
		{
			if (ApplicationSettings.ExoOrthoMode)
			{
				if ((int)ApplicationSettings.ExoOrthoModeAllowOrthoToothSegmentation <= 0)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				bool? calculateApplicableTeethForWizard = CalculateApplicableTeethForWizard;
				if (calculateApplicableTeethForWizard.GetValueOrDefault() && (int)ApplicationSettings.ExoOrthoModeAllowOrthoToothSegmentation <= 1)
				{
					wizardPriority = 0;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
		}
		// Priority also drops to 0 when exo-ortho requires select-next-step, the setting is 1 or
		// less, and the user has not triggered the ortho workflow on the first tooth's jaw.
		if (wizardPriority > 0 && ApplicationSettings.ExoOrthoMode && ApplicationSettings.ExoOrthoModeToothSetupInWizardRequireSelectNextStep && (int)ApplicationSettings.ExoOrthoModeAllowOrthoToothSegmentation <= 1 && !applicableTeeth[0].Jaw.OrthoWorkflowTriggeredByUser.GetValueOrDefault())
		{
			wizardPriority = 0;
		}
		List<Tooth> upperTeeth = new List<Tooth>();
		List<Tooth> lowerTeeth = new List<Tooth>();
		// Teeth whose side is unknown go into neither list and are dropped.
		foreach (Tooth tooth in applicableTeeth)
		{
			bool? isUpper = tooth.IsUpper;
			if (isUpper.HasValue)
			{
				if (isUpper.Value)
				{
					upperTeeth.Add(tooth);
				}
				else
				{
					lowerTeeth.Add(tooth);
				}
			}
		}
		// A pinned jaw returns that jaw's list and leaves priority unchanged.
		if (this._workingOnUpperJaw.HasValue)
		{
			List<Tooth> jawTeeth = this._workingOnUpperJaw.Value ? upperTeeth : lowerTeeth;
			GC.KeepAlive(this);
			return jawTeeth;
		}
		// Upper is checked before lower, and a jaw is returned with wizardPriority if any of its
		// teeth is not yet segmented.
		if (upperTeeth.Count > 0 && !upperTeeth.All(HasSegmentedToothPartForWizardPriorityCheck))
		{
			priority = wizardPriority;
			GC.KeepAlive(this);
			return upperTeeth;
		}
		if (lowerTeeth.Count > 0 && !lowerTeeth.All(HasSegmentedToothPartForWizardPriorityCheck))
		{
			priority = wizardPriority;
			GC.KeepAlive(this);
			return lowerTeeth;
		}
		// When every tooth is segmented and only one jaw has teeth, that jaw is still returned, at
		// priority 0; for example, only upper teeth, all segmented, gives the upper teeth with
		// priority 0.
		if (upperTeeth.Count > 0 && lowerTeeth.Count == 0)
		{
			priority = 0;
			GC.KeepAlive(this);
			return upperTeeth;
		}
		if (lowerTeeth.Count > 0 && upperTeeth.Count == 0)
		{
			priority = 0;
			GC.KeepAlive(this);
			return lowerTeeth;
		}
		// Reached when both jaws have teeth and all are segmented: nothing is returned, and
		// outside ortho mode a positive priority is cleared.
		if (!ApplicationSettings.OrthoMode && priority > 0)
		{
			priority = 0;
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection inputParts = GetSegmentedToothPartTypes();
		ToothPartTypeCollection gingivaPartTypes = new ToothPartTypeCollection(ToothPartType.TT_CrownSegment, ToothPartType.TT_Gingiva, ToothPartType.TT_OrthoSegmentedToothGingiva);
		// Joins the segmented tooth type with each of the three gingiva types that
		// GenerateGingivaAfterSegmentationPartType can return.
		ToothPartTypeCollection result = inputParts.Join(gingivaPartTypes);
		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		ToothPartTypeCollection inputParts = new ToothPartTypeCollection(ToothPartType.TT_Preparation, ToothPartType.TT_CastStumpManual, ToothPartType.TT_CastStumpAutomatic);
		GC.KeepAlive(this);
		return inputParts;
	}

	public override string GetCorrectionMetaDataKeyForOcclusalAxis(Tooth t, [MarshalAs(UnmanagedType.U1)] bool includeToothNumber)
	{
		string result = "OrthoSegmentedToothOcclusalAxis";
		// For example, tooth number 11 gives OrthoSegmentedToothOcclusalAxis_11.
		if (includeToothNumber)
		{
			result = result + "_" + t.ToothNumber;
		}
		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
	{
		if (ApplicationSettings.OrthoSegmentationCreateGingiva <= 0)
		{
			return null;
		}
		// Setting mapping: 1 or less gives gingiva, 2 gives crown segment, 3 or more gives ortho segmented gingiva. Zero or less
		// returned null above.
		ToothPartType gingivaPartType = ((ApplicationSettings.OrthoSegmentationCreateGingiva >= 3) ? ToothPartType.TT_OrthoSegmentedToothGingiva : ((ApplicationSettings.OrthoSegmentationCreateGingiva <= 1) ? ToothPartType.TT_Gingiva : ToothPartType.TT_CrownSegment));
		GC.KeepAlive(this);
		return gingivaPartType;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				OnDestroy();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				OnFinalize();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
