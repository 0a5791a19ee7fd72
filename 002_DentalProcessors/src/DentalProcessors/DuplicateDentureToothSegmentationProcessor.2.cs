/*
 * Narrows the base multi-tooth segmentation to teeth that belong to the duplicate-denture workflow
 * and handles them one jaw at a time. GetApplicableTeeth checks the workflow for the whole
 * candidate list, then splits the base result by jaw and chooses which jaw to return and at what
 * priority. IsApplicableTooth filters single teeth against the same workflow check and the jaw
 * held in _workingOnUpperJaw. The remaining overrides state which part types are read, created and
 * modified, plus a per-tooth generation mode that falls back to the application setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalData;
using static DentalData.Config;
using DentalProcessorContracts;
// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable MergeConditionalExpression
// ReSharper disable RedundantLogicalConditionalExpressionOperand

namespace DentalProcessors;

public class DuplicateDentureToothSegmentationProcessor : MultiToothSegmentationProcessor
{
	#region IDisposable

	/// <summary>
	/// Releases unmanaged and - optionally - managed resources.
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
			}
			finally
			{
				// ReSharper disable once RedundantBaseQualifier
				base.Dispose(disposing: true);
			}

			return;
		}
		// Call the base class implementation.
		{
			try
			{
			}
			finally
			{
				// ReSharper disable once RedundantBaseQualifier
				base.Dispose(disposing: false);
			}
		}
	}

	#endregion

	public DuplicateDentureToothSegmentationProcessor()
	{
		ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureToothSegmentationProcessorControl";
		// This is the same module number that DongleModuleCheckDirect looks for in the activated
		// set.
		m_DongleModuleID = 9;
		SkippingWizardStep_IsAllowedForAllTeeth = false;
		GC.KeepAlive(this);
	}

	public override ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		return new ReconstructionTypeCollection(ReconstructionType.Implant, ReconstructionType.ImplantBased, ReconstructionType.DuplicateDenture);
	}

	public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
	{
		// A null set gives false, because the null-conditional lookup yields null, which is not
		// equal to true.
		if (activatedModules?.Contains(9) == true)
		{
			GC.KeepAlive(this);
			return true;
		}

		return false;
	}

	public override ToothPartTypeCollection GetSegmentedToothPartTypes()
	{
		return new ToothPartTypeCollection(ToothPartType.SegmentedMarginDrawingInterface);
	}

	public override bool? IsApplicableTooth(Tooth? t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		if (t != null)
		{
			// A tooth already marked DuplicateDenture passes at once; any other tooth passes only
			// if the workflow check returns true, so a null result rejects it as well.
			if (t.ReconstructionType != ReconstructionType.DuplicateDenture)
			{
				var workflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
				if (workflow != true)
				{
					GC.KeepAlive(this);
					return false;
				}
			}

			if (_workingOnUpperJaw is not null)
			{
				// When a jaw is fixed, a tooth whose jaw is unknown (IsUpper null) is rejected
				// along with teeth of the other jaw.
				if (t.IsUpper == null || t.IsUpper != _workingOnUpperJaw)
				{
					GC.KeepAlive(this);
					return false;
				}
			}

			if (t.ReconstructionType == ReconstructionType.None)
			{
				GC.KeepAlive(this);
				return null;
			}

			// Even a passing tooth returns null rather than true. A tooth that already has its
			// segmented part only has its priority lowered to 0.
			if (HasSegmentedToothPart(t))
			{
				toothPriority = 0;
			}
		}

		return null;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		// The whole candidate list must pass the workflow check before any per-jaw work is done.
		var workflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
		if (workflow != true)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}

		var startSegmentationTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		var upperTeeth = new List<Tooth>();
		var lowerTeeth = new List<Tooth>();

		// Teeth whose jaw is unknown go into neither list and are dropped.
		foreach (var t in startSegmentationTeeth)
		{
			if (t.IsUpper != null)
			{
				if (t.IsUpper == true)
				{
					upperTeeth.Add(t);
				}
				else
				{
					lowerTeeth.Add(t);
				}
			}
		}

		// Each jaw is checked again on its own, so a jaw whose teeth fail the check is emptied
		// even when the combined list passed.
		workflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(upperTeeth);
		if (workflow != true)
		{
			upperTeeth.Clear();
		}

		workflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(lowerTeeth);
		if (workflow != true)
		{
			lowerTeeth.Clear();
		}

		if (_workingOnUpperJaw is not null)
		{
			GC.KeepAlive(this);
			return _workingOnUpperJaw == true ? upperTeeth : lowerTeeth;
		}

		// Upper is tried before lower. A jaw gets HighPriority if any tooth whose wizard step is
		// not skipped still lacks the segmented part. For example, if every upper tooth is
		// segmented but one lower tooth is not, the lower jaw is returned with HighPriority.
		if (upperTeeth.Count > 0 && !WhereSkippingWizardStepIsNOTActive(upperTeeth).All(HasSegmentedToothPart))
		{
			priority = HighPriority;
			return upperTeeth;
		}

		if (lowerTeeth.Count > 0 && !WhereSkippingWizardStepIsNOTActive(lowerTeeth).All(HasSegmentedToothPart))
		{
			priority = HighPriority;
			return lowerTeeth;
		}

		// If every non-skipped tooth is already segmented, a lone non-empty jaw is still returned
		// with priority 0. If both jaws have teeth, the method falls through and returns nothing.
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

		// The priority left by the base call is reset to 0 only when DuplicateDentureMode is
		// false.
		if (DentalData.Config.ApplicationSettings.DuplicateDentureMode == false && priority > 0)
		{
			priority = 0;
		}

		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		var partsThatWillBeSet = GetSegmentedToothPartTypes();
		var byDefaultLesParts = new ToothPartTypeCollection(ToothPartType.HorizontalMargin, ToothPartType.MarginCurve, ToothPartType.Gingival);

		// The segmented part type is joined with the three default parts to give the full set of
		// modified parts.
		var result = partsThatWillBeSet.Join(byDefaultLesParts);

		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		var result = new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.ImplantCenterLine);

		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return new ToothPartTypeCollection(ToothPartType.HalfFinishedMarginAdjustmentDrawingInterface);
	}

	public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
	{
		return ToothPartType.Gingival;
	}

	public static int GetDuplicateDentureToothGenerationMode(Tooth t)
	{
		int mode;
		var applicationSetting = ApplicationSettings.DuplicateDentureToothGenerationMode;
		// int.MaxValue marks that the tooth has no parameter of its own. A tooth parameter of 1
		// gives mode 1; with no parameter, the application setting is used.
		var myMode = t.GetConstructionParamAsInteger(ConstructionParam.DuplicateDentureToothGenerationMode, int.MaxValue);
		mode = myMode != int.MaxValue ? myMode : applicationSetting;
		return mode;
	}

	/// <summary>
	/// Only the application setting is read here, not the per-tooth mode. A setting of 2 turns off
	/// automatic creation.
	/// </summary>
	public override bool CreateSegmentedMarginDrawingInterfaceAutomatically => ApplicationSettings.DuplicateDentureToothGenerationMode == 2 ? false : true;

	public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
	{
		return new ConstructionParamCollection(
			ConstructionParam.DuplicateDentureOpenSpace,
			ConstructionParam.VirtualScanbodyToTemplateThickness,
			ConstructionParam.VirtualScanbodyToTemplateExtensionHeight,
			ConstructionParam.VirtualScanbodyToScanbaseThickness,
			ConstructionParam.VirtualScanbodyToScanbaseExtensionAtCoronalSide,
			ConstructionParam.VirtualScanbodyToScanbaseExtensionAtApicalSide,
			ConstructionParam.VirtualImplantToScanbaseCylinderAlignmentMethod,
			ConstructionParam.VirtualImplantToScanbaseImageBasedAlignmentMethod);
	}

	public override bool? SkippingWizardStep_IsAllowed(Tooth? t)
	{
		return base.SkippingWizardStep_IsAllowed(t);
	}

	public override ReconstructionType? UserCanChangeMissingToothToReconstructionType(Tooth t)
	{
		var result = (ReconstructionType?)ReconstructionType.Implant;
		GC.KeepAlive(this);
		return result;
	}

	public override bool? ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(Tooth t, ToothPart? inputPart)
	{
		// DuplicateDenture gives true, Implant or ImplantBased gives false, and any other type
		// gives null.
		if (t.ReconstructionType == ReconstructionType.DuplicateDenture)
		{
			GC.KeepAlive(this);
			return true;
		}

		return t.ReconstructionType is ReconstructionType.Implant or ReconstructionType.ImplantBased ? false : null;
	}
}
