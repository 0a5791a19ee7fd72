/*
 * Lets a tooth-part editing processor declare which part types it reads, edits or must leave
 * alone, and choose, for each tooth, the single part to edit. It also filters the teeth offered to
 * it and tunes their wizard priority. GetPartToModify is the hub: input selection, applicability,
 * per-tooth preparation, finalization and the finalization-update check all go through it, so
 * changing it shifts every other decision. PrepareAction does its own setup before base
 * preparation and then starts the gingiva thickness visualization. FinalizeAction builds
 * min-thickness markers for the edited parts, drops that visualization, and after base
 * finalization clears a -1 "requires min thickness update" mesh flag. The processor owns the
 * undo/redo information and the visualization texture and releases both when disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

using DentalBase;

using DentalBaseDotNet;

using DentalConfig;

using DentalData;
using static DentalData.Config;

using DentalHelperLib;

using DentalNesting;

using DentalServices;

namespace DentalProcessors;

[ProcessorIsCompatibleWithSmileDesignOpen]
public partial class FreeformProcessor : IProcessor, IFreeformProcessor, IProcessorWithWatchDog
{
	/// <summary>
	/// GetConstructionParam maps each slider to its construction parameter: Strength gets one
	/// parameter, and any other value gets the other.
	/// </summary>
	public enum SliderType
	{
		Strength,
		Size
	}

	/// <summary>
	/// Maps each viewer object to the texture ID that EmptyRegionVisualization clears. Objects with
	/// no entry are skipped there.
	/// </summary>
	public Dictionary<ViewerObject, int> _partTextureIDForRegionVisualization = new Dictionary<ViewerObject, int>();

	/// <summary>
	/// Created in the constructor and released in ReleaseResources once its backups are removed.
	/// DoesPartRequireFreeformFinalizationUpdate uses it to skip parts that have not changed since
	/// the backup.
	/// </summary>
	public UndoRedoControlInformation m_UndoRedoControlInformation;

	public FeatureLabel _VertexColorAdditionalFixedVertexFeatureLabel;

	public FeatureLabel _VertexColorIgnoredFixedVertexFeatureLabel;

	/// <summary>
	/// Nullable, so null means "not decided yet". PrepareAction resets it to null after base
	/// preparation on every run.
	/// </summary>
	public bool? _ApplyConstraintsForPremills;

	public Dictionary<Tooth, bool?> _ApplyConstraintsForProstheticTeeth;

	/// <summary>
	/// Backing delegate for the event below. Both accessors are synchronized on the instance, so
	/// concurrent add and remove calls cannot lose a handler.
	/// </summary>
	private OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired;

	public event OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			this.m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired = (OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate)Delegate.Combine(this.m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired, value);
			GC.KeepAlive((object)this);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			this.m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired = (OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate)Delegate.Remove(this.m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired, value);
			GC.KeepAlive((object)this);
		}
	}

	protected FeatureLabel m_HoldAttachmentsFeatureLabel;

	/// <summary>
	/// When true, FinalizeAction builds min-thickness markers for the edited parts before base
	/// finalization.
	/// </summary>
	protected bool m_assureMinThickness = true;

	private bool? m_LastUsedBlockOutNeighborCheckbox;

	protected bool m_UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDoneOnce;

	/// <summary>
	/// Null whenever no visualization exists. The gingiva properties treat null as "not available",
	/// and FinalizeAction and ReleaseResources dispose this object and set the field back to null.
	/// </summary>
	protected FreeformDistanceVisualizationTexture m_FreeformGingivaThicknessVisualization;

	/// <summary>
	/// Clamp bounds for the thresholds setter. When null, thresholds are applied without clamping.
	/// </summary>
	protected MinMaxDouble? m_GingivaThicknessVisualizationThresholdLimits;

	protected MinMaxDouble? m_GingivaThicknessVisualizationThresholdDefaults;

	protected List<ToothPart> m_GingivaThicknessVisualizationBases;

	private AsyncOperationWatchDog m_WatchDog = null;

	/// <summary>
	/// Static, so one dictionary is shared by every instance. It is created once in the static
	/// constructor.
	/// </summary>
	private static readonly Dictionary<Tooth, ToothPart> m_TemporaryMaxAbutmentShapePartForNonPremillCases;

	static FreeformProcessor()
	{
		m_TemporaryMaxAbutmentShapePartForNonPremillCases = new Dictionary<Tooth, ToothPart>();
		Viewer._VTI1("Hai", 44, "Wo");
	}

	protected void raise_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired(List<ToothPart> parts)
	{
		// Copying the delegate to a local before the null check stops a handler removed on another
		// thread from causing a null invocation between the check and the call.
		OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate handler = this.m_OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired;
		if (handler != null)
		{
			handler(parts);
		}
	}

	/// <summary>
	/// In chairside mode the answer comes from a native dongle check. In every other mode bar
	/// attachments are allowed.
	/// </summary>
	public bool AllowBarAttachments
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			int result;
			if (ApplicationSettings.ChairsideMode)
			{
				result = (NativeMethods.DongleActivatorCheckSyncT(8, 0) ? 1 : 0);
			}
			else
			{
				result = 1;
			}
			GC.KeepAlive((object)this);
			return (byte)result != 0;
		}
	}

	public FreeformProcessor()
	{
		// The control type name is a string, so renaming the control class breaks the lookup
		// without a compile error.
		base.ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
		base.ModifiesOnlyOnePart = true;
		base.MultithreadAction = false;
		base.JawMovementAllowed = true;
		this.m_HoldAttachmentsFeatureLabel = (FeatureLabel)0;
		this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
		base.AsyncSettings.OnlyCreateRenderCopiesForPartsThatChangedSincePrepare = true;
		this.m_FreeformGingivaThicknessVisualization = null;
		// An unset focus-mode setting counts as enabled. Filtering is therefore switched on unless
		// that setting is explicitly false and none of the three ortho or preoperative modes is
		// on.
		if (ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode.GetValueOrDefault(true) || ApplicationSettings.OrthoModeAllowForRestorative || ApplicationSettings.SolverenOrthoMode || ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
		{
			TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
		}
	}

	private void DisposeResources()
	{
		ReleaseResources();
	}

	/// <summary>
	/// Disposes the visualization first. The undo information is then detached from its field
	/// before its backups are removed and it is disposed, so a second call finds null and does
	/// nothing for either resource.
	/// </summary>
	private void ReleaseResources()
	{
		if (this.m_FreeformGingivaThicknessVisualization != null)
		{
			this.m_FreeformGingivaThicknessVisualization.Dispose();
			this.m_FreeformGingivaThicknessVisualization = null;
		}
		this.m_GingivaThicknessVisualizationBases = null;
		UndoRedoControlInformation undoRedoControlInformation = this.m_UndoRedoControlInformation;
		this.m_UndoRedoControlInformation = null;
		if (undoRedoControlInformation != null)
		{
			undoRedoControlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
			undoRedoControlInformation.Dispose();
		}
		GC.KeepAlive((object)this);
	}

	public override ReconstructionTypeCollection GetForbiddenReconstructionType()
	{
		// The exact-type check means subclasses always skip this branch and get the three-type
		// list below. For the plain processor with tooth-model bar freeforming allowed, nothing is
		// forbidden unless prosthetic-tooth freeform is forbidden, in which case one type is.
		if (ApplicationSettings.BarAllowFreeformOfToothModels && base.GetType() == typeof(FreeformProcessor))
		{
			if (ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden)
			{
				GC.KeepAlive((object)this);
				return new ReconstructionTypeCollection((ReconstructionType)48);
			}
			return new ReconstructionTypeCollection();
		}
		GC.KeepAlive((object)this);
		return new ReconstructionTypeCollection(new ReconstructionType[3]
		{
			(ReconstructionType)20,
			(ReconstructionType)19,
			(ReconstructionType)48
		});
	}

	public override ToothPart GetPartToModify(Tooth t)
	{
		// Starts from the base choice. Only the exact FreeformProcessor type overrides it, and
		// only when the base gives nothing or a part outside the merged set. A merged part always
		// passes through unchanged.
		ToothPart partToModify = base.GetPartToModify(t);
		if (base.GetType() == typeof(FreeformProcessor) && (partToModify == null || !DentalData.ToothPartTypeCollection.MergedParts.Contains(partToModify.PartType)))
		{
			// Prefers the type-35 part, but only when the tooth has neither a type-2 nor a type-36
			// part.
			if (t[(ToothPartType)35] != null && t[(ToothPartType)2] == null && t[(ToothPartType)36] == null)
			{
				ToothPart toothPart = t[(ToothPartType)35];
				GC.KeepAlive((object)this);
				return toothPart;
			}
			if (partToModify != null && partToModify.PartType == (ToothPartType)132)
			{
				bool? ignorePreparationMarginParameter = null;
				// A type-132 base choice that cannot be freeformed yields null, which
				// GetApplicableTeeth then treats as "exclude this tooth".
				if (!IsProstheticToothFreeformable(partToModify, ignorePreparationMarginParameter))
				{
					GC.KeepAlive((object)this);
					return null;
				}
			}
		}
		return partToModify;
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		// Starts from every merged part type and removes the types this processor may still touch.
		// The two prosthetic types stay forbidden when either total-prosthesis setting is on.
		ToothPartTypeCollection toothPartTypeCollection = DentalData.ToothPartTypeCollection.MergedParts;
		if (!ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden && !ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbiddenWhenProstheticMonoblockIsPresent)
		{
			toothPartTypeCollection.Remove((ToothPartType)215);
			toothPartTypeCollection.Remove((ToothPartType)283);
		}
		toothPartTypeCollection.Remove((ToothPartType)36);
		toothPartTypeCollection.Remove((ToothPartType)249);
		GC.KeepAlive((object)this);
		return toothPartTypeCollection;
	}

	public override ToothPart GetPartForInput(Tooth t)
	{
		// The exact type reads from the same part it edits, so input and output agree per tooth.
		// Subclasses keep the base input choice.
		if (base.GetType() == typeof(FreeformProcessor))
		{
			return GetPartToModify(t);
		}
		return base.GetPartForInput(t);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		// Order matters, because the ortho modes insert relative to type 14's position. The list
		// also doubles as the input list through GetInputParts.
		ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(new ToothPartType[12]
		{
			(ToothPartType)29,
			(ToothPartType)28,
			(ToothPartType)16,
			(ToothPartType)25,
			(ToothPartType)12,
			(ToothPartType)15,
			(ToothPartType)14,
			(ToothPartType)24,
			(ToothPartType)113,
			(ToothPartType)112,
			(ToothPartType)35,
			(ToothPartType)11
		});
		if (!ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden && base.GetType() == typeof(FreeformProcessor))
		{
			toothPartTypeCollection.Add((ToothPartType)132);
		}
		if (ApplicationSettings.OrthoModeAllowForRestorative || ApplicationSettings.SolverenOrthoMode || ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
		{
			// Type 14 sits at index 6, so the ortho-plan tooth models are inserted at index 6,
			// pushing 14 and the five types after it back by the inserted count.
			int index = toothPartTypeCollection.IndexOf((ToothPartType)14);
			toothPartTypeCollection.InsertRange(index, DentalData.ToothPartTypeCollection.OrthoPlanRestorativeToothModels);
		}
		GC.KeepAlive((object)this);
		return toothPartTypeCollection;
	}

	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		// Part types that change as a side effect of freeforming, not through direct editing.
		ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
		if (!ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden && base.GetType() == typeof(FreeformProcessor))
		{
			toothPartTypeCollection.Add((ToothPartType)232);
		}
		toothPartTypeCollection.AddRange(DentalData.ToothPartTypeCollection.ToothMassLossVisualizationHelperParts);
		GC.KeepAlive((object)this);
		return toothPartTypeCollection;
	}

	public override ConstructionParamCollection GetModifiedConstructionParameters()
	{
		// Always includes parameter 32. Each setting block below appends its own parameters, and
		// none is ever removed.
		ConstructionParamCollection constructionParamCollection = new ConstructionParamCollection((ConstructionParam)32);
		if (ApplicationSettings.AdaptApproximal_IgnoreUnsegmentedNearPreparationMargin_ShowControls)
		{
			constructionParamCollection.Add((ConstructionParam)311);
			constructionParamCollection.Add((ConstructionParam)360);
		}
		if (ApplicationSettings.MinThicknessAllowSpecialHandling_CheckIntersectionsAfterFreeforming)
		{
			constructionParamCollection.Add((ConstructionParam)471);
		}
		if (ApplicationSettings.AdjustingOcclusionsModifiesConstructionParams)
		{
			constructionParamCollection.Add((ConstructionParam)31);
			constructionParamCollection.Add((ConstructionParam)539);
			constructionParamCollection.Add((ConstructionParam)1);
			constructionParamCollection.Add((ConstructionParam)33);
			constructionParamCollection.Add((ConstructionParam)582);
		}
		GC.KeepAlive((object)this);
		return constructionParamCollection;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		// Inputs are exactly the modified parts, so any change to GetModifiedParts also changes
		// what is read.
		return GetModifiedParts();
	}

	public bool? WasThisAttachmentLoadedByThisProcessorType(ToothPart att)
	{
		return LoadAttachmentProcessor.WasThisAttachmentLoadedByThisProcessorType(att, (IProcessor)this);
	}

	public unsafe void EmptyRegionVisualization(ViewerObject vobj)
	{
		int result = 0;
		// Objects with no registered texture are left as they are. Otherwise the native mesh
		// pointer is passed so that texture is filled with 0.
		if (_partTextureIDForRegionVisualization.TryGetValue(vobj, out result))
		{
			int textureID = result;
			NativeMethods.FillMeshTexture((IMesh*)(void*)vobj.GetMesh(), textureID, 0f);
		}
		GC.KeepAlive((object)this);
	}

	public ToothPartTypeCollection GetVisiblePartTypes()
	{
		// Jaw scan data plus model-builder helper parts, minus type 6.
		ToothPartTypeCollection toothPartTypeCollection = DentalData.ToothPartTypeCollection.ScanDataOfJaw.Join(DentalData.ToothPartTypeCollection.ModelBuilderHelperParts).Minus((ToothPartType)6);
		GC.KeepAlive((object)this);
		return toothPartTypeCollection;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		// Pipeline: base filtering, optional substructure-first exclusion, per-tooth exclusions,
		// base re-evaluation of the remaining teeth, and then priority tuning. Lowering steps can
		// set priority to 0; later steps can raise a zero priority.
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (applicableTeeth == null || applicableTeeth.Count == 0)
		{
			GC.KeepAlive((object)this);
			return applicableTeeth;
		}
		List<Tooth> excludedTeeth = new List<Tooth>();
		// Applies only to the exact type in the wizard when both substructure settings are on. If
		// the list mixes substructure teeth (type-35 parts or screw-retained type-26 parts) with
		// other teeth, the other teeth not already in the applicable-tooth cache are excluded so
		// substructures come first. Example: tooth A with a type-35 part and tooth B with a crown
		// part that is not cached leaves only A. If all teeth are of one kind, nothing is
		// excluded.
		if (base.GetType() == typeof(FreeformProcessor) && ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenAlsoOnlyFreeformOnThoseFirst && base.CalculateApplicableTeethForWizard.GetValueOrDefault(false))
		{
			List<Tooth> substructureTeeth = new List<Tooth>();
			List<Tooth> otherTeeth = new List<Tooth>();
			foreach (Tooth tooth in applicableTeeth)
			{
				ToothPart partToModify = GetPartToModify(tooth);
				if (partToModify != null)
				{
					if (partToModify.PartType == (ToothPartType)35 || (partToModify.PartType == (ToothPartType)26 && partToModify.IsScrewRetained))
					{
						substructureTeeth.Add(tooth);
					}
					else
					{
						otherTeeth.Add(tooth);
					}
				}
			}
			if (substructureTeeth.Count > 0 && otherTeeth.Count > 0)
			{
				foreach (Tooth tooth in otherTeeth)
				{
					if (!IsToothInApplicableToothCache(tooth))
					{
						excludedTeeth.Add(tooth);
					}
				}
			}
		}
		foreach (Tooth tooth in applicableTeeth)
		{
			// Teeth already excluded skip the per-tooth rules.
			if (excludedTeeth.Contains(tooth))
			{
				continue;
			}
			ToothPart partToModify = GetPartToModify(tooth);
			if (partToModify == null)
			{
				excludedTeeth.Add(tooth);
			}
			else
			{
				// Merged parts and parts saved without merging are always kept, whatever other
				// parts the tooth has.
				if (DentalData.ToothPartTypeCollection.MergedPartsAndPartsThatAreSavedWithoutMerging.Contains(partToModify.PartType))
				{
					continue;
				}
				// A type-35 part is excluded when the tooth also has a type-36 part. Any other
				// part is excluded when the tooth has type 36 but no type 2.
				if (partToModify.PartType == (ToothPartType)35)
				{
					if (tooth[(ToothPartType)36] != null)
					{
						excludedTeeth.Add(tooth);
						continue;
					}
				}
				else if (tooth[(ToothPartType)36] != null && tooth[(ToothPartType)2] == null)
				{
					excludedTeeth.Add(tooth);
					continue;
				}
				// Implant type 9 with a type-150 part and no type-2 part is excluded, whatever the
				// part type.
				if (tooth.ImplantType == (ImplantType)9 && tooth[(ToothPartType)150] != null && tooth[(ToothPartType)2] == null)
				{
					excludedTeeth.Add(tooth);
				}
			}
		}
		if (excludedTeeth.Count > 0)
		{
			// The base method is rerun on the remaining teeth with a fresh priority, so the
			// priority reflects only the teeth that are left. If nothing remains, the empty or
			// null result is returned at once.
			priority = 0;
			List<Tooth> remainingTeeth = new List<Tooth>();
			foreach (Tooth tooth in applicableTeeth)
			{
				if (!excludedTeeth.Contains(tooth))
				{
					remainingTeeth.Add(tooth);
				}
			}
			priority = 0;
			applicableTeeth = base.GetApplicableTeeth(remainingTeeth, ref priority);
			if (applicableTeeth == null || applicableTeeth.Count == 0)
			{
				GC.KeepAlive((object)this);
				return applicableTeeth;
			}
		}
		foreach (Tooth tooth in excludedTeeth)
		{
			applicableTeeth.Remove(tooth);
		}
		// Each check in this block can only lower priority to 0. If the priority survives them
		// all, the teeth are returned at the base priority.
		if (priority > 0)
		{
			if (base.GetType() == typeof(FreeformProcessor) && ApplicationSettings.BarAllowFreeformOfToothModels && ApplicationSettings.BarAllowFreeformOfToothModelsButNotInWizard)
			{
				int barToothModelCount = 0;
				foreach (Tooth tooth in applicableTeeth)
				{
					if (excludedTeeth.Contains(tooth))
					{
						continue;
					}
					ToothPart partToModify = GetPartToModify(tooth);
					if (partToModify != null && (tooth.ReconstructionType == (ReconstructionType)20 || tooth.ReconstructionType == (ReconstructionType)19) && (DentalData.ToothPartTypeCollection.Pontics.Contains(partToModify.PartType) || partToModify.PartType == (ToothPartType)12 || partToModify.PartType == (ToothPartType)16))
					{
						barToothModelCount++;
					}
				}
				if (barToothModelCount > 0)
				{
					priority = 0;
				}
			}
			if (priority > 0 && base.GetType() == typeof(FreeformProcessor))
			{
				List<Tooth> dentureGingivaTeeth = new List<Tooth>();
				foreach (Tooth tooth in applicableTeeth)
				{
					if (tooth.ReconstructionType == (ReconstructionType)47)
					{
						ToothPart partToModify = GetPartToModify(tooth);
						if (partToModify != null && partToModify.PartType == (ToothPartType)11)
						{
							dentureGingivaTeeth.Add(tooth);
						}
					}
				}
				// Zero only when every applicable tooth is a type-47 reconstruction with a type-11
				// edited part. An empty list also matches, since 0 equals 0.
				if (dentureGingivaTeeth.Count == applicableTeeth.Count)
				{
					priority = 0;
				}
			}
			if (priority > 0 && base.GetType() == typeof(FreeformProcessor))
			{
				List<Tooth> smileDesignTeeth = new List<Tooth>();
				foreach (Tooth tooth in applicableTeeth)
				{
					// Null entries are skipped here but still count in applicableTeeth.Count, so a
					// list containing a null never matches and the priority stays.
					if (tooth == null)
					{
						continue;
					}
					ToothPart toothPart = tooth[(ToothPartType)11] ?? tooth[(ToothPartType)14];
					ToothPart toothPart2 = tooth[(ToothPartType)113] ?? tooth[(ToothPartType)112];
					// A tooth counts when it has a type-11 or type-14 part and a type-113 or
					// type-112 part, and the first of these was produced with
					// StartSmileDesignProcessor.
					if (toothPart != null && toothPart2 != null && toothPart.GetProcessorsUsed(typeof(StartSmileDesignProcessor)))
					{
						smileDesignTeeth.Add(tooth);
					}
				}
				if (smileDesignTeeth.Count == applicableTeeth.Count)
				{
					priority = 0;
				}
			}
			if (priority > 0 && base.GetType() == typeof(FreeformProcessor) && ApplicationSettings.FreeformPostPoneInWizardUntilAllLibraryModelsOrPonticsAreLoaded && applicableTeeth.Count > 0 && base.CalculateApplicableTeethForWizard.GetValueOrDefault(false))
			{
				// May set the priority to 0 so the wizard waits until matching library models or
				// waxup bottoms are loaded.
				AdjustWizardPriorityIfToothLibraryModelsAreStillNotLoadedYet(tryTeeth, applicableTeeth, ref priority);
			}
			if (priority > 0)
			{
				GC.KeepAlive((object)this);
				return applicableTeeth;
			}
		}
		// From here on, a zero priority can be raised again. A nonzero "requires min thickness
		// update" flag on a tooth's edited part (type 152 excluded) drives this.
		if (priority <= 0)
		{
			foreach (Tooth tooth in applicableTeeth)
			{
				ToothPart partToModify = GetPartToModify(tooth);
				if (partToModify == null || partToModify.PartType == (ToothPartType)152)
				{
					continue;
				}
				int? meshData_Int = partToModify.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate");
				if (meshData_Int.GetValueOrDefault(0) == 0)
				{
					continue;
				}
				// Min-thickness markers or bottoms on the tooth give at least 999998 and end the
				// scan. This value also outranks the capped value below.
				if (tooth.GetPartByType(DentalData.ToothPartTypeCollection.MinThicknessMarkers) != null || tooth.GetPartByType(DentalData.ToothPartTypeCollection.Bottoms) != null)
				{
					priority = Math.Max(HighPriority, 999998);
					break;
				}
				if (tooth.ReconstructionType == (ReconstructionType)61 || ApplicationSettings.FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottoms)
				{
					// Without markers or bottoms, the priority is HighPriority capped by the
					// setting, which defaults to 10000. Example: with HighPriority 20000 and the
					// setting unset, the result is 10000. The scan continues, so a later tooth
					// with markers can still lift it to 999998.
					int maxPriorityLimit = ApplicationSettings.FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottomsMaxPriorityLimit.GetValueOrDefault(10000);
					int highPriority = HighPriority;
					priority = Math.Min(highPriority, maxPriorityLimit);
				}
			}
		}
		if (priority <= 0)
		{
			foreach (Tooth tooth in applicableTeeth)
			{
				// An attachment (bar-attached types or type 56) on any applicable tooth that was
				// loaded by this processor type raises the priority to at least 999998. The break
				// leaves only the inner loop, so later teeth are still scanned, but the value
				// cannot change.
				foreach (ToothPart attachment in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.BarAttachedParts.Join((ToothPartType)56)))
				{
					if (attachment != null && WasThisAttachmentLoadedByThisProcessorType(attachment).GetValueOrDefault(false))
					{
						priority = Math.Max(HighPriority, 999998);
						break;
					}
				}
			}
		}
		GC.KeepAlive((object)this);
		return applicableTeeth;
	}

	/// <summary>
	/// Returns true and sets priority to 0 when the wizard should defer. Both checks run only for
	/// the exact type in wizard mode with a nonempty process list. When the incoming priority is
	/// not positive, it returns false and leaves the priority as it is.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool AdjustWizardPriorityIfToothLibraryModelsAreStillNotLoadedYet(List<Tooth> tryTeeth, List<Tooth> processList, ref int priority)
	{
		if (priority > 0)
		{
			if (base.GetType() == typeof(FreeformProcessor) && ApplicationSettings.FreeformPostPoneInWizardUntilAllLibraryModelsOrPonticsAreLoaded && processList.Count > 0 && base.CalculateApplicableTeethForWizard.GetValueOrDefault(false))
			{
				// Collects edited parts of type 12, 11 or 14 from the process list. Without any of
				// them, the library-model check is skipped.
				List<ToothPart> modelParts = new List<ToothPart>();
				foreach (Tooth process in processList)
				{
					ToothPart partToModify = GetPartToModify(process);
					if (partToModify != null && (partToModify.PartType == (ToothPartType)12 || partToModify.PartType == (ToothPartType)11 || partToModify.PartType == (ToothPartType)14))
					{
						modelParts.Add(partToModify);
					}
				}
				if (modelParts.Count > 0)
				{
					foreach (Tooth tryTooth in tryTeeth)
					{
						// A candidate tooth counts only if it has a reconstruction that is not
						// type 17 and not an offset surface, and it has no edited part, no merged
						// part, no anatomic-first waxup and no type-27 part.
						if (tryTooth == null || !DentalData.ReconstructionTypeCollection.TeethWithReconstructions.Contains(tryTooth.ReconstructionType) || tryTooth.ReconstructionType == (ReconstructionType)17 || DentalData.ReconstructionTypeCollection.OffsetSurfaces.Contains(tryTooth.ReconstructionType) || GetPartToModify(tryTooth) != null || tryTooth.GetPartByType(DentalData.ToothPartTypeCollection.MergedParts) != null || tryTooth.GetPartByType(DentalData.ToothPartTypeCollection.WaxupsAnatomicFirst) != null || tryTooth[(ToothPartType)27] != null)
						{
							continue;
						}
						bool isAnatomicOrReduced = DentalData.ReconstructionTypeCollection.Anatomic.Contains(tryTooth.ReconstructionType) || DentalData.ReconstructionTypeCollection.Reduced.Contains(tryTooth.ReconstructionType);
						foreach (ToothPart item in modelParts)
						{
							// Defers when a candidate shares its reconstruction type with a tooth
							// whose model part is present. Example: a type-12 part on a
							// reconstruction-X tooth plus a bare reconstruction-X candidate
							// returns true.
							if (item.Tooth.ReconstructionType == tryTooth.ReconstructionType)
							{
								priority = 0;
								GC.KeepAlive((object)this);
								return true;
							}
						}
						// The first anatomic or reduced candidate with no match ends the scan, so
						// candidates after it are never compared.
						if (isAnatomicOrReduced)
						{
							break;
						}
					}
				}
			}
			if (base.GetType() == typeof(FreeformProcessor) && ApplicationSettings.MockupToothPostPoneFreeformAndMergeInWizardUntilVirtualWaxupBottomsHaveBeenLoaded && processList.Count > 0 && base.CalculateApplicableTeethForWizard.GetValueOrDefault(false))
			{
				bool needsWaxupBottoms = false;
				foreach (Tooth process in processList)
				{
					// Only mockup reconstruction teeth (type 61) with no merged part, no waxup and
					// no type-27 part qualify. They also need a type 12, 11 or 14 edited part and
					// no type-156 part.
					if (process.ReconstructionType == (ReconstructionType)61 && process.GetPartByType(DentalData.ToothPartTypeCollection.MergedParts) == null && process.GetPartByType(DentalData.ToothPartTypeCollection.WaxupsAnatomicFirst) == null && process[(ToothPartType)27] == null)
					{
						ToothPart partToModify = GetPartToModify(process);
						if (partToModify != null && (partToModify.PartType == (ToothPartType)12 || partToModify.PartType == (ToothPartType)11 || partToModify.PartType == (ToothPartType)14) && process[(ToothPartType)156] == null)
						{
							needsWaxupBottoms = true;
						}
					}
				}
				if (needsWaxupBottoms && DentalProcessorDLL.MockupToothAllowed)
				{
					// Defers only when mockup teeth are allowed and the tooth-model loader reports
					// that loading must wait. A null answer counts as "no".
					bool? postPone = LoadToothmodelProcessor.NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth);
					if (postPone.GetValueOrDefault(false))
					{
						priority = 0;
						GC.KeepAlive((object)this);
						return true;
					}
				}
			}
		}
		return false;
	}


	/// <summary>
	/// Null or disposed parts never need an update. Otherwise a part is flagged only when it is the
	/// exact object GetPartToModify picks for one of its teeth.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
	{
		if (tp == null)
		{
			return false;
		}
		if (tp.IsDisposedViewerObject)
		{
			GC.KeepAlive((object)this);
			return false;
		}
		UndoRedoControlInformation undoRedoControlInformation = this.m_UndoRedoControlInformation;
		if (undoRedoControlInformation != null)
		{
			// An unknown change state counts as changed. An unchanged part is skipped only when
			// its min-thickness flag is also 0 or missing. Without undo information, this shortcut
			// is skipped entirely.
			bool partChanged = undoRedoControlInformation.PartChangedSinceBackup(tp) ?? true;
			if (!partChanged)
			{
				int requiresMinThicknessUpdate = tp.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate") ?? 0;
				if (requiresMinThicknessUpdate == 0)
				{
					return false;
				}
			}
		}
		foreach (Tooth tooth in tp.Teeth)
		{
			if (object.ReferenceEquals(GetPartToModify(tooth), tp))
			{
				GC.KeepAlive((object)this);
				return true;
			}
		}
		return false;
	}

	public override void PrepareAction()
	{
		// Order: settings are refreshed first, the possibly applicable teeth for the modified
		// parts are registered, and the temporary feature labels are updated before base
		// preparation runs over ApplicableTeeth.
		_UpdateApplicationSettings();
		AddPossiblyApplicableToothForModifiedParts(true);
		UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired(null);
		foreach (Tooth applicableTooth in base.ApplicableTeeth)
		{
			if (applicableTooth[(ToothPartType)39] == null)
			{
				continue;
			}
			ImplantConfig implantConfig = applicableTooth.ImplantConfig;
			// Adjusts the premill collision shape for teeth that have a type-39 part and an
			// implant configuration without interface, provided no type-148 part exists.
			if (implantConfig != null && !implantConfig.SelectedIsWithInterface && applicableTooth[(ToothPartType)148] == null)
			{
				AbutmentBottomProcessor.AdjustPremillCollisionShapeToRemoveInvalidPartsFromCADIfNecessary(applicableTooth);
			}
		}
		base.PrepareAction();
		_ApplyConstraintsForPremills = default(bool?);
		// Runs after base preparation, so the visualization sees the prepared parts.
		GingivaVisualizeThicknessInitialize(true, true);
	}

	public override void PrepareActionForTooth(Tooth t)
	{
		if (t != null)
		{
			ToothPart toothPart = GetPartToModify(t);
			if (toothPart != null)
			{
				// Only prosthetic type-132 parts need preparation: the jaw transform is applied to
				// the mesh, and the library model is created if no type-232 part exists yet. Other
				// part types are left untouched.
				if (toothPart.PartType == (ToothPartType)132)
				{
					toothPart.ApplyTransformationToMeshUsingJawMatrix();
					if (t[(ToothPartType)232] == null)
					{
						ProstheticToothPlacementProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true);
					}
				}
				GC.KeepAlive((object)this);
			}
		}
	}

	public override void FinalizeAction()
	{
		List<ToothPart> markerParts = new List<ToothPart>();
		foreach (Tooth applicableTooth in base.ApplicableTeeth)
		{
			ToothPart toothPart = GetPartToModify(applicableTooth);
			// Marker parts are distinct, non-empty edited parts other than types 11 and 317. They
			// are built before base finalization.
			if (toothPart != null && toothPart.TriangleCount != 0)
			{
				if (!markerParts.Contains(toothPart) && toothPart.PartType != (ToothPartType)11 && toothPart.PartType != (ToothPartType)317)
				{
					markerParts.Add(toothPart);
				}
			}
		}
		if (m_assureMinThickness)
		{
			MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(markerParts, ProcessorException, WatchDog);
		}
		if (m_FreeformGingivaThicknessVisualization != null)
		{
			m_FreeformGingivaThicknessVisualization.Dispose();
			m_FreeformGingivaThicknessVisualization = null;
		}
		base.FinalizeAction();
		foreach (Tooth applicableTooth in base.ApplicableTeeth)
		{
			ToothPart toothPart = GetPartToModify(applicableTooth);
			// Only a -1 flag is reset to 0. Other nonzero values survive, so
			// DoesPartRequireFreeformFinalizationUpdate and GetApplicableTeeth still react to
			// them.
			if (toothPart != null && toothPart.TriangleCount != 0 && (toothPart.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate") ?? 0) == -1)
			{
				toothPart.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", 0);
			}
		}
		GC.KeepAlive((object)this);
	}

	public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify, [MarshalAs(UnmanagedType.U1)] bool simulationOnly, [MarshalAs(UnmanagedType.U1)] bool forMergingOrSavingPartNow)
	{
		// forAdapt is always false through this overload.
		return ApplyConstraintsForPremanufacturedTooth(t, partToModify, simulationOnly, forMergingOrSavingPartNow, forAdapt: false);
	}

	public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify, [MarshalAs(UnmanagedType.U1)] bool simulationOnly)
	{
		int result;
		// Derives the merge/save flag from the part type: a merged part gives true, and a null
		// part gives false.
		if (partToModify != null)
		{
			result = (DentalData.ToothPartTypeCollection.MergedParts.Contains(partToModify.PartType) ? 1 : 0);
		}
		else
		{
			result = 0;
		}
		bool forMergingOrSavingPartNow = (byte)result != 0;
		return ApplyConstraintsForPremanufacturedTooth(t, partToModify, simulationOnly, forMergingOrSavingPartNow);
	}

	public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify)
	{
		// Shortest overload: simulationOnly is false, and the merge flag is derived from the part
		// type.
		return ApplyConstraintsForPremanufacturedTooth(t, partToModify, simulationOnly: false);
	}

	public static void BlockOutIfNecessary(Tooth t, ToothPart partToModify, AsyncOperationWatchDog wd)
	{
		// A null tooth or part does nothing, not even the screw-hole design.
		if (t == null || partToModify == null)
		{
			return;
		}
		// Cancellation is checked before block-out, between block-out and screw-hole design, and
		// after them, each time by throwing UserBreakException.
		if (wd != null && wd.CancellationPending)
		{
			throw new UserBreakException();
		}
		// An unknown screw state counts as occlusally screwed, so no block-out happens. Type 36
		// additionally needs the merged block-out setting. Only the first matching branch runs.
		if (partToModify.PartType == (ToothPartType)35 && !t.ImplantConstructionOcclusallyScrewed.GetValueOrDefault(true) && ApplicationSettings.AbutmentBlockOutAfterFreeforming)
		{
			Vec3 axisInsertion = t.AxisInsertion;
			AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, axisInsertion, false, true, wd);
		}
		else if (partToModify.PartType == (ToothPartType)36 && !t.ImplantConstructionOcclusallyScrewed.GetValueOrDefault(true) && ApplicationSettings.AbutmentBlockOutAfterFreeforming && ApplicationSettings.AbutmentBlockOutAfterFreeformingMerged)
		{
			Vec3 axisInsertion2 = t.AxisInsertion;
			AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, axisInsertion2, false, true, wd);
		}
		else if ((partToModify.PartType == (ToothPartType)16 || partToModify.PartType == (ToothPartType)15) && DentalData.ReconstructionTypeCollection.Hybrid.Contains(t.ReconstructionType))
		{
			OverPressProcessor.BlockOutHybridCrownFramework(t, partToModify);
		}
		else if (partToModify.PartType == (ToothPartType)26 && ApplicationSettings.TelescopeBlockOutAfterFreeforming)
		{
			// If asking the user is switched off, the telescope is blocked out directly. Otherwise
			// it happens only when the user answers Yes.
			if (!ApplicationSettings.TelescopeBlockOutAfterFreeformingAskUser || SolverenMessageBox.Show(ConfigBase.Translation["BlockOutTelescopeAfterFreeforming"] + " ( " + partToModify.ToothNumberStringForDisplay + " )", ConfigBase.Translation["Telescopes"], MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				Vec3 axisInsertion3 = t.AxisInsertion;
				AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, axisInsertion3, false, true, wd);
			}
		}
		if (wd != null && wd.CancellationPending)
		{
			throw new UserBreakException();
		}
		// Screw-hole design is applied whichever block-out branch ran, including none.
		ScrewHoleDesignProcessor.ApplyScrewHoleDesignIfNeeded(t, partToModify);
		if (wd != null && wd.CancellationPending)
		{
			throw new UserBreakException();
		}
	}

	public virtual IUndoRedoControlInformation UndoRedo
	{
		get
		{
			return this.m_UndoRedoControlInformation;
		}
	}

	public virtual FeatureLabel HoldAttachmentsFeatureLabel
	{
		get
		{
			return this.m_HoldAttachmentsFeatureLabel;
		}
	}

	public virtual FeatureLabel HoldAttachmentsFeatureLabelDefault
	{
		get
		{
			// Fixed flag value, independent of m_HoldAttachmentsFeatureLabel, which the
			// constructor sets to 0.
			return (FeatureLabel)536870912;
		}
	}

	public FeatureLabel VertexColorAdditionalFixedVertexFeatureLabel
	{
		get
		{
			return _VertexColorAdditionalFixedVertexFeatureLabel;
		}
		set
		{
			_VertexColorAdditionalFixedVertexFeatureLabel = value;
		}
	}

	public FeatureLabel VertexColorIgnoredFixedVertexFeatureLabel
	{
		get
		{
			return _VertexColorIgnoredFixedVertexFeatureLabel;
		}
		set
		{
			_VertexColorIgnoredFixedVertexFeatureLabel = value;
		}
	}


	public virtual Color FixedVertexColor
	{
		get
		{
			Color result = ((ColorProvider)DentalData.Config.ColorParams).GetColor("FreeformProcessor.BrushingColorFix");
			GC.KeepAlive((object)this);
			return result;
		}
	}

	public virtual Color FreeformVertexColor
	{
		get
		{
			// Requires at least one part to modify: with none, indexing [0] throws. The part's
			// string form selects the color.
			string item = GetAllPartsToModify(true)[0].ToString();
			Color colorFreeform = ((ColorProvider)DentalData.Config.ColorParams).GetColorFreeform(item);
			GC.KeepAlive((object)this);
			return colorFreeform;
		}
	}

	public virtual ConstructionParam GetConstructionParam(SliderType type)
	{
		// Strength returns parameter 59, and every other slider returns 58.
		if (type != SliderType.Strength)
		{
			return (ConstructionParam)58;
		}
		return (ConstructionParam)59;
	}

	public void UpdateScrewChannelMinThicknessMarker([MarshalAs(UnmanagedType.U1)] bool force)
	{
		// Forces or refreshes the screw-channel min-thickness marker on every part this processor
		// edits.
		foreach (ToothPart part in GetAllPartsToModify(true))
		{
			AbutmentBottomProcessor.UpdateScrewChannelMinThicknessMarker(part, force, null);
		}
		GC.KeepAlive((object)this);
	}

	public virtual AsyncOperationWatchDog WatchDog
	{
		get
		{
			return this.m_WatchDog;
		}
		set
		{
			this.m_WatchDog = value;
		}
	}

	public virtual bool? LastUsedBlockOutNeighborCheckbox
	{
		get
		{
			return this.m_LastUsedBlockOutNeighborCheckbox;
		}
		set
		{
			this.m_LastUsedBlockOutNeighborCheckbox = value;
		}
	}

	public virtual bool? GingivaThicknessVisualizationEnabled
	{
		get
		{
			// Null means no visualization exists, as opposed to one that is switched off.
			if (this.m_FreeformGingivaThicknessVisualization == null)
			{
				return null;
			}
			bool? result = this.m_FreeformGingivaThicknessVisualization.EnableVisualization;
			GC.KeepAlive((object)this);
			return result;
		}
		set
		{
			// A null value is ignored. False with no visualization does nothing, so disabling
			// never creates one.
			if (!value.HasValue)
			{
				GC.KeepAlive((object)this);
				return;
			}
			FreeformDistanceVisualizationTexture freeformDistanceVisualizationTexture = this.m_FreeformGingivaThicknessVisualization;
			if (freeformDistanceVisualizationTexture == null)
			{
				if (!value.Value)
				{
					GC.KeepAlive((object)this);
					return;
				}
				// Enabling creates the visualization on demand. If initialization still leaves it
				// null, the request is dropped silently.
				GingivaVisualizeThicknessInitialize(true, true);
				freeformDistanceVisualizationTexture = this.m_FreeformGingivaThicknessVisualization;
				if (freeformDistanceVisualizationTexture == null)
				{
					return;
				}
			}
			freeformDistanceVisualizationTexture.EnableVisualization = value.Value;
			// A redraw is requested only when a scene exists. Otherwise the flag change shows on
			// the next draw.
			if (GetScene() != null)
			{
				((Viewer)GetScene()).EnforceDrawLater();
			}
			GC.KeepAlive((object)this);
		}
	}

	public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdsCurrently
	{
		get
		{
			FreeformDistanceVisualizationTexture freeformDistanceVisualizationTexture = this.m_FreeformGingivaThicknessVisualization;
			if (freeformDistanceVisualizationTexture == null)
			{
				// Without a visualization, the getter reports the defaults instead of live values.
				return GingivaThicknessVisualizationThresholdsDefault;
			}
			double max = freeformDistanceVisualizationTexture.Max;
			double min = this.m_FreeformGingivaThicknessVisualization.Min;
			MinMaxDouble? result = new MinMaxDouble(min, max);
			GC.KeepAlive((object)this);
			return result;
		}
		set
		{
			// The setter does nothing without a visualization. A null value falls back to the
			// defaults, and if those are also null, value.Value throws InvalidOperationException.
			if (this.m_FreeformGingivaThicknessVisualization == null)
			{
				return;
			}
			if (!value.HasValue)
			{
				value = GingivaThicknessVisualizationThresholdsDefault;
			}
			MinMaxDouble? limits = GingivaThicknessVisualizationThresholdLimits;
			double min = value.Value.Min;
			double max = value.Value.Max;
			// Clamps into the limits. Example: limits (0.5, 3.0) with a request of (0.2, 4.0)
			// gives (0.5, 3.0). The order of min and max is not checked.
			if (limits.HasValue)
			{
				min = Math.Max(limits.Value.Min, min);
				max = Math.Min(limits.Value.Max, max);
			}
			this.m_FreeformGingivaThicknessVisualization.Min = min;
			this.m_FreeformGingivaThicknessVisualization.Max = max;
			this.m_FreeformGingivaThicknessVisualization.Update();
			GC.KeepAlive((object)this);
		}
	}

	public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdsDefault
	{
		get
		{
			return this.m_GingivaThicknessVisualizationThresholdDefaults;
		}
	}

	public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdLimits
	{
		get
		{
			return this.m_GingivaThicknessVisualizationThresholdLimits;
		}
	}

	public virtual List<ToothPart> GingivaThicknessVisualizationBases
	{
		get
		{
			return this.m_GingivaThicknessVisualizationBases;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool GingivaVisualizeThicknessForceRefreshColors()
	{
		// Runs the same initializer as PrepareAction and the enable setter, but with its second
		// flag false.
		return GingivaVisualizeThicknessInitialize(true, false);
	}

	public virtual bool? ProcessorMayRequireMinThicknessMarkerTypeForCrownType
	{
		get
		{
			return default(bool?);
		}
	}

	protected static FeatureLabel TemporarySafetyFeatureLabel
	{
		get
		{
			// Uses int.MinValue, the top bit on its own, as the label value. unchecked allows the
			// cast to the enum.
			return unchecked((FeatureLabel)int.MinValue);
		}
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// Both paths release the processor's own resources through ReleaseResources. The finally
		// blocks make sure base disposal runs even if releasing throws.
		if (disposing)
		{
			try
			{
				DisposeResources();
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
				ReleaseResources();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
