/*
 * Decides which jaw parts are registered onto which others for a bite or jaw registration step,
 * and puts part state back on undo. PrepareAction snapshots every part's IsUnregistered value.
 * CalculateFromToParts then fills the shared source and target lists, which the properties,
 * UndoAction and WouldReattachExistingProcessorCallUndoAction read. These lists are rebuilt only
 * when one is empty or a refresh is forced. GetApplicableTeeth decides whether the processor is
 * offered and at what priority, from the antagonist type, the scans present and each part's
 * processor-used and unregistered flags. Static helpers show or hide bite decoration parts and
 * collect match-data parts for one jaw side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig.Ioc;
using DentalData;
using DentalHelperLib;
using DentalHelperLib.Service;
using DentalProcessors.Models.Interface.Services;

namespace DentalProcessors;

public class JawRegistrationProcessor : IProcessor
{
	/// <summary>
	/// Backing store for ResaveService; the constructor fills it with a new ResaveScandataService.
	/// </summary>
	private IResaveScandataService m_ResaveService;

	/// <summary>
	/// Antagonist type recorded the first time CalculateFromToParts runs while this is null;
	/// UndoIsUnregisteredBackup writes it back to the jaw and raises the change event.
	/// </summary>
	public AntagonistType? OldAntagonistType = null;

	public Matrix4 m_RegistrationMatrix;

	/// <summary>
	/// Snapshot of each part's IsUnregistered value, keyed by part, filled by
	/// StoreIsUnregisteredBackup and replayed by UndoIsUnregisteredBackup; a null value is stored
	/// and restored as null.
	/// </summary>
	protected readonly Dictionary<ToothPart, bool?> IsUnregisteredBackup = new Dictionary<ToothPart, bool?>();

	/// <summary>
	/// Parts queued by UndoBiteRegisterAskUserForReferenceResultForceClear; only the keys are read,
	/// and UndoAction clears two mesh data entries on each key and then empties the map.
	/// </summary>
	protected readonly Dictionary<ToothPart, bool> _UndoBiteRegisterAskUserForReferenceResultForceClear = new Dictionary<ToothPart, bool>();

	/// <summary>
	/// Source parts of the current registration. CalculateFromToParts refills this list in place,
	/// and CurrentFromParts returns this same instance, so callers holding it see later changes.
	/// </summary>
	protected readonly List<ToothPart> _CurrentFromParts = new List<ToothPart>();

	/// <summary>
	/// Target parts of the current registration, kept and exposed the same way as the source list;
	/// both must be non-empty for the pairing to count as already computed.
	/// </summary>
	protected readonly List<ToothPart> _CurrentToParts = new List<ToothPart>();

	/// <summary>
	/// Union of scan data, implant decorators, parts attached to implants and imported margins of
	/// all kinds, built in the constructor with each type kept once.
	/// </summary>
	protected ToothPartTypeCollection m_TypesOfJawMoveIncludedData = null;

	/// <summary>
	/// Part types that the instance GetJawMatchData searches; the constructor builds it from the
	/// static all-known set.
	/// </summary>
	protected ToothPartTypeCollection m_TypesOfJawMatchData;

	/// <summary>
	/// Default match-data type set, assigned in the static constructor and used by the static
	/// GetJawMatchData when it is passed null.
	/// </summary>
	protected static ToothPartTypeCollection TypesOfJawMatchDataForJawScans_AllKnownTypes;

	/// <summary>
	/// Stored half of the skip flag; the property combines it with the current jaw check, so a
	/// stored true can still read as false.
	/// </summary>
	private bool m_SkipOtherwiseEnforceBiteregistrationInArtigegisterWorkflow = false;

	public JawRegistrationProcessor()
	{
		// If any setup step throws, base.Dispose(true) runs before the exception propagates, so a
		// partly built processor is still disposed.
		try
		{
			this.ControlTypeName = "DentalProcessorControls.JawRegistrationProcessorControl";
			this.MultithreadAction = false;
			this.JawMovementAllowed = false;
			this.m_TypesOfJawMoveIncludedData = ToothPartTypeCollection.ScanData.Join(ToothPartTypeCollection.ImplantDecorators).Join(ToothPartTypeCollection.AttachedToImplants).Join(new ToothPartTypeCollection(ToothPartType.ImportedMargins, ToothPartTypeCollection.ImportedMarginsOfAllTypes)).CreateListWithDuplicatesRemoved();
			this.ResaveService = new ResaveScandataService();
			// The static constructor has already run by this point, so the all-known type set is
			// filled when it is read here.
			this.m_TypesOfJawMatchData = new ToothPartTypeCollection(JawRegistrationProcessor.TypesOfJawMatchDataForJawScans_AllKnownTypes);
		}
		catch
		{
			base.Dispose(true);
			throw;
		}
	}

	private void DisposeManagedState()
	{
		// Managed cleanup only empties the two backup dictionaries; the source and target lists
		// keep their contents.
		ReleaseBackups();
	}

	private void ReleaseBackups()
	{
		IsUnregisteredBackup.Clear();
		_UndoBiteRegisterAskUserForReferenceResultForceClear.Clear();
		GC.KeepAlive(this);
	}

	public new IResaveScandataService ResaveService
	{
		get
		{
			return m_ResaveService;
		}
		set
		{
			m_ResaveService = value;
		}
	}

	public override void PrepareAction()
	{
		base.LogPrepareActionCall();
		// Passing false keeps values already stored, so the snapshot reflects part state from the
		// first PrepareAction rather than from a later call.
		this.StoreIsUnregisteredBackup(false);
		// Once both lists hold parts, the earlier pairing and skip flag are kept; a new pairing
		// needs CalculateFromToParts(true).
		if (this._CurrentToParts.Count > 0 && this._CurrentFromParts.Count > 0)
		{
			GC.KeepAlive(this);
			return;
		}
		this.CalculateFromToParts(false);
		// Skip is requested only when the setting is on and the jaw has no LowerScan part at all;
		// the property getter still also requires an articulator-registered CAD part.
		this.SkipOtherwiseEnforceBiteregistrationInArtigegisterWorkflow = (DentalData.Config.ApplicationSettings.JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed && this.GetJaw().AllPartsOfTypes(ToothPartType.LowerScan).Count == 0);
		GC.KeepAlive(this);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		// Every part type is reported as modified.
		ToothPartTypeCollection result = ToothPartTypeCollection.All;
		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		// IsDoneWithAllRegistration also uses these eight types to decide which parts must carry
		// this processor's used flag.
		return new ToothPartTypeCollection(new ToothPartType[]
		{
			ToothPartType.LowerScan,
			ToothPartType.UpperScan,
			ToothPartType.ChewToothCAD,
			ToothPartType.JawRegSrc,
			ToothPartType.JawRegTgt,
			ToothPartType.ToothSurface,
			ToothPartType.ToothCrown,
			ToothPartType.JawRegSrcAntag1
		});
	}

public override void UndoAction()
{
    // Processor flags, antagonist type and IsUnregistered values are restored before the base undo
    // runs.
    this.UndoIsUnregisteredBackup();
    base.UndoAction();
    // When a source is an UpperScan part, all sources are put back into the viewer after the undo.
    if (this.IsExtraBiteScanRegistration)
    {
        foreach (ToothPart toothPart in this._CurrentFromParts)
        {
            toothPart.IsAddedToViewer = true;
        }
    }
    // Each queued part loses both mesh data entries, and the queue is then emptied so a later undo
    // does not clear them again.
    if (this._UndoBiteRegisterAskUserForReferenceResultForceClear.Count > 0)
    {
        using (Dictionary<ToothPart, bool>.KeyCollection.Enumerator enumerator = this._UndoBiteRegisterAskUserForReferenceResultForceClear.Keys.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ToothPart forceClearPart = enumerator.Current;
                forceClearPart.ClearMeshData("BiteRegisterAskUserForReferenceResult");
                forceClearPart.ClearMeshData("AddRemoveMeshBiteRegisterFixedJaw");
            }
        }
        this._UndoBiteRegisterAskUserForReferenceResultForceClear.Clear();
    }
    GC.KeepAlive(this);
}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool IsBiteDecorationAvailable(Jaw jaw)
	{
		// Needs a jaw with at least one ChewToothCAD part; then a compare-to-report part, or a
		// decoration file name for either argument (false first, then true), is enough.
		if (jaw == null)
		{
			return false;
		}
		List<ToothPart> cadParts = jaw.AllPartsOfTypes(ToothPartType.ChewToothCAD);
		if (cadParts != null && cadParts.Count != 0)
		{
			if (jaw.AllPartsOfTypes(ToothPartType.DynamicOcclusionIntervalsBiteRegisterCompareToReport).Count > 0)
			{
				return true;
			}
			if (Module1.GetBiteDecorationFileName(false) == null)
			{
				if (Module1.GetBiteDecorationFileName(true) != null)
				{
					return true;
				}
				return false;
			}
			return true;
		}
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool SetBiteDecorationEnabled(Jaw jaw, [MarshalAs(UnmanagedType.U1)] bool onOff)
	{
		if (jaw == null)
		{
			return false;
		}
		List<ToothPart> cadParts = jaw.AllPartsOfTypes(ToothPartType.ChewToothCAD);
		// Enabling is overridden to false when there is no CAD part or when the first CAD part has
		// no triangles.
		if (cadParts == null || cadParts.Count == 0)
		{
			onOff = false;
		}
		ToothPart toothPart = (cadParts != null && cadParts.Count > 0) ? cadParts[0] : null;
		if (toothPart == null || toothPart.TriangleCount == 0)
		{
			onOff = false;
		}
		if (toothPart != null)
		{
			// The first CAD part is set to flat shading whether enabling or disabling.
			toothPart.FlatShadingOnly = true;
		}
		bool result = false;
		// Disabling hides compare-to-report parts, removes both bite decorator types and returns
		// false.
		if (!onOff)
		{
			foreach (ToothPart compareToReportPart in jaw.AllPartsOfTypes(ToothPartType.DynamicOcclusionIntervalsBiteRegisterCompareToReport))
			{
				compareToReportPart.IsAddedToViewer = false;
			}
			jaw.RemoveParts(ToothPartType.BiteDecoratorLower);
			jaw.RemoveParts(ToothPartType.BiteDecoratorUpper);
			return result;
		}
		foreach (ToothPart compareToReportPart in jaw.AllPartsOfTypes(ToothPartType.DynamicOcclusionIntervalsBiteRegisterCompareToReport))
		{
			compareToReportPart.IsAddedToViewer = true;
			compareToReportPart.Visible = true;
		}
		// When compare-to-report parts exist they are shown and nothing is loaded from file.
		if (jaw.AllPartsOfTypes(ToothPartType.DynamicOcclusionIntervalsBiteRegisterCompareToReport).Count > 0)
		{
			return true;
		}
		// Decorators are loaded only when the jaw has no DynamicOcclusionIntervals part; otherwise
		// the method returns false even though enabling was asked for.
		if (jaw.AllPartsOfTypes(ToothPartType.DynamicOcclusionIntervals).Count == 0)
		{
			// Pass 0 handles BiteDecoratorUpper with file name argument false, and pass 1 handles
			// BiteDecoratorLower with argument true.
			for (int pass = 0; pass < 2; pass++)
			{
				ToothPartType type;
				byte b;
				if (pass != 0)
				{
					type = ToothPartType.BiteDecoratorLower;
					b = 1;
				}
				else
				{
					type = ToothPartType.BiteDecoratorUpper;
					b = 0;
				}
				string biteDecorationFileName = Module1.GetBiteDecorationFileName(b != 0);
				// A null or missing file skips that side; result becomes true if either side ends
				// up shown.
				if (biteDecorationFileName != null && File.Exists(biteDecorationFileName))
				{
					// An existing decorator of this type is only made visible, not reloaded.
					if (jaw.AllPartsOfTypes(type).Count > 0)
					{
						jaw.AllPartsOfTypes(type)[0].Visible = true;
						result = true;
					}
					else
					{
						ToothPart decoratorPart = new ToothPart(type, toothPart.Scene, biteDecorationFileName);
						Matrix4? matrixOnLoad = toothPart.GetMeshData_Matrix4("BiteRegisterCADMatrixOnLoad");
						// The stored load matrix is combined with the CAD part's world matrix only
						// when it is present, finite and non-zero; otherwise MatrixToWorld keeps
						// the value the new part had.
						if (matrixOnLoad.HasValue && !matrixOnLoad.Value.isNaN_Or_Infinity && !matrixOnLoad.Value.isZero)
						{
							decoratorPart.MatrixToWorld = matrixOnLoad.Value * toothPart.MatrixToWorld;
						}
						// The transform is baked into the mesh before the part is shared among
						// teeth.
						decoratorPart.ApplyTransformationToMesh();
						decoratorPart.FlatShadingOnly = true;
						decoratorPart.SetColorAndOpacityByType();
						decoratorPart.IsAddedToViewer = true;
						// The same decorator instance is added to every lower tooth on pass 1 or
						// every upper tooth on pass 0.
						foreach (Tooth tooth in ((b != 0) ? jaw.LowerTeeth : jaw.UpperTeeth))
						{
							tooth.AddPart(decoratorPart);
						}
						result = true;
					}
				}
			}
		}
		return result;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		// This base result is what gets returned when the processor applies; the checks below only
		// choose between returning it, returning an empty list and setting priority.
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (applicableTeeth == null || applicableTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return applicableTeeth;
		}
		Jaw jaw = applicableTeeth[0].Jaw;
		List<ToothPart> lowerScans = jaw.AllPartsOfType(ToothPartType.LowerScan);
		// Unless the articulator skip is allowed for this jaw, at least one LowerScan part is
		// required.
		if (!this.JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed(jaw))
		{
			if (lowerScans == null || lowerScans.Count == 0)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
		}
		int ignoredPriority = 0;
		// Rechecked over all teeth of the jaw with a throwaway priority, so the side test below
		// does not depend on which teeth the caller tried.
		List<Tooth> jawApplicableTeeth = base.GetApplicableTeeth(jaw.Teeth, ref ignoredPriority);
		if (jawApplicableTeeth == null || jawApplicableTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return jawApplicableTeeth;
		}
		bool hasUpperTooth = false;
		bool hasLowerTooth = false;
		using (List<Tooth>.Enumerator enumerator = jawApplicableTeeth.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Tooth tooth = enumerator.Current;
				bool? isUpper = tooth.IsUpper;
				// A null IsUpper or IsLower counts as false.
				hasUpperTooth |= isUpper.GetValueOrDefault(false);
				isUpper = tooth.IsLower;
				hasLowerTooth |= isUpper.GetValueOrDefault(false);
			}
		}
		// Both an upper and a lower applicable tooth are needed.
		if (!hasLowerTooth || !hasUpperTooth)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		AntagonistType antagonistType = jaw.AntagonistType;
		// ArticVision face and transfer antagonists get high priority without looking at any part
		// flags.
		if (antagonistType == AntagonistType.ArticulatorArticVisionFace || antagonistType == AntagonistType.ArticulatorArticVisionTransfer)
		{
			priority = HighPriority;
			return applicableTeeth;
		}
		priority = 0;
		// The first match-data part that triggers a return decides. For example, an unregistered
		// UnregisteredJawRegSrc2Jaw2 part ahead of an unprocessed unregistered part yields an
		// empty list, not high priority.
		foreach (ToothPart toothPart in this.GetJawMatchData(jaw, default(bool?)))
		{
			// For this part type a null IsUnregistered counts as unregistered.
			if (toothPart.PartType == ToothPartType.UnregisteredJawRegSrc2Jaw2 && toothPart.IsUnregistered.GetValueOrDefault(true))
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			if (!toothPart.GetProcessorsUsed(base.GetType()) && toothPart.IsUnregistered.GetValueOrDefault(false))
			{
				priority = HighPriority;
				return applicableTeeth;
			}
			// Only the exact class checks the pending counters stored on LowerScan parts; a
			// counter above zero for the part's side raises priority, but the loop keeps going.
			if (DentalData.Config.ApplicationSettings.LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists && base.GetType() == typeof(JawRegistrationProcessor))
			{
				bool hasPendingCounter = false;
				foreach (ToothPart lowerScan in lowerScans)
				{
					if ((toothPart.IsUpper.GetValueOrDefault(false) && lowerScan.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_UpperPending").GetValueOrDefault(0) > 0) || (toothPart.IsLower.GetValueOrDefault(false) && lowerScan.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_LowerPending").GetValueOrDefault(0) > 0))
					{
						hasPendingCounter = true;
					}
				}
				if (hasPendingCounter)
				{
					priority = HighPriority;
				}
			}
		}
		return applicableTeeth;
	}

	public virtual void CalculateFromToParts([MarshalAs(UnmanagedType.U1)] bool forceRefresh)
	{
		// Precondition: ApplicableTeeth must be non-empty, since the jaw is taken from its first
		// tooth.
		if (!forceRefresh && this._CurrentToParts.Count > 0 && this._CurrentFromParts.Count > 0)
		{
			GC.KeepAlive(this);
			return;
		}
		this._CurrentFromParts.Clear();
		this._CurrentToParts.Clear();
		Jaw jaw = base.ApplicableTeeth[0].Jaw;
		// Recorded once, so repeated calls keep the antagonist type from before the first
		// registration.
		if (this.OldAntagonistType == null)
		{
			this.OldAntagonistType = new AntagonistType?(jaw.AntagonistType);
		}
		List<ToothPart> lowerScans = jaw.AllPartsOfTypes(ToothPartType.LowerScan);
		List<ToothPart> upperScans = jaw.AllPartsOfTypes(ToothPartType.UpperScan);
		// When both UpperScan and LowerScan parts exist, all LowerScan parts become targets and
		// one UpperScan part is the source: the part the interaction started on, else the first
		// one found on an applicable tooth, else the jaw's first.
		if (upperScans != null && upperScans.Count > 0 && lowerScans != null && lowerScans.Count > 0)
		{
			this._CurrentToParts.AddRange(lowerScans);
			if (this.StartLocationInfo != null && this.StartLocationInfo.ViewerObject != null)
			{
				ToothPart toothPart = this.StartLocationInfo.ViewerObject as ToothPart;
				if (toothPart != null && toothPart.PartType == ToothPartType.UpperScan)
				{
					this._CurrentFromParts.Add(toothPart);
					GC.KeepAlive(this);
					return;
				}
			}
			using (List<Tooth>.Enumerator enumerator = base.ApplicableTeeth.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ToothPart upperScan = enumerator.Current[ToothPartType.UpperScan];
					if (upperScan != null)
					{
						this._CurrentFromParts.Add(upperScan);
						GC.KeepAlive(this);
						return;
					}
				}
			}
			this._CurrentFromParts.Add(upperScans[0]);
			GC.KeepAlive(this);
			return;
		}
		// Otherwise upperFirst picks the side tried first below; it starts true and is adjusted by
		// articulator CAD parts, antagonist type, tooth surfaces, the fixed-jaw mark and
		// unregistered filenames.
		bool upperFirst = true;
		List<ToothPart> cadParts = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ChewToothCAD));
		List<ToothPart> allLowerScans = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.LowerScan));
		int? fixedJaw = default(int?);
		// The fixed-jaw mark is read only for the exact class, from the first LowerScan part that
		// has one.
		if (base.GetType() == typeof(JawRegistrationProcessor))
		{
			using (List<ToothPart>.Enumerator enumerator2 = allLowerScans.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					fixedJaw = enumerator2.Current.GetMeshData_Int("AddRemoveMeshBiteRegisterFixedJaw");
					if (fixedJaw != null)
					{
						break;
					}
				}
			}
		}
		bool articulatorRegistered = false;
		bool? articulatorPartIsLower = null;
		using (List<ToothPart>.Enumerator enumerator = cadParts.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				ToothPart cadPart = enumerator.Current;
				// If several articulator-registered CAD parts exist, the last one decides. An
				// IsLower of null counts as lower, which sets upperFirst to false.
				if (cadPart.GetProcessorsUsed(typeof(ArticulatorRegistrationProcessor)))
				{
					articulatorRegistered = true;
					bool? isLower = cadPart.IsLower;
					if (isLower.GetValueOrDefault(true))
					{
						articulatorPartIsLower = new bool?(true);
						upperFirst = false;
					}
					else
					{
						articulatorPartIsLower = new bool?(false);
						upperFirst = true;
					}
				}
			}
		}
		bool articulatorAntagonist;
		switch (jaw.AntagonistType)
		{
		case AntagonistType.None:
		case AntagonistType.Scan:
			articulatorAntagonist = false;
			break;
		default:
			articulatorAntagonist = true;
			break;
		}
		if (articulatorAntagonist)
		{
			// With an articulator-type antagonist, upperFirst stays true only if an
			// articulator-registered CAD part was found and the last such part is upper; with none
			// found it becomes false.
			upperFirst = articulatorPartIsLower != null && upperFirst;
		}
		bool? allowSwap = null;
		bool decided = false;
		if (!articulatorAntagonist)
		{
			// Tooth surfaces decide only when there is no fixed-jaw mark: an upper-side surface
			// puts the lower side first, else a lower-side surface puts the upper side first.
			if (jaw.AllPartsOfType(ToothPartType.ToothSurface, new bool?(true)).Count > 0 && fixedJaw == null)
			{
				upperFirst = false;
				decided = true;
			}
			else if (jaw.AllPartsOfType(ToothPartType.ToothSurface, new bool?(false)).Count > 0 && fixedJaw == null)
			{
				upperFirst = true;
				decided = true;
			}
		}
		if (!decided && !articulatorRegistered)
		{
			bool upperUnregistered = false;
			bool lowerUnregistered = false;
			bool tiltProjectRequired = false;
			// Fixed jaw -1 puts the lower side first and 1 the upper side; any other value, such
			// as 0, allows a swap and requests tilt projection.
			if (fixedJaw != null)
			{
				if (fixedJaw.Value == -1)
				{
					upperFirst = false;
				}
				else if (fixedJaw.Value == 1)
				{
					upperFirst = true;
				}
				else
				{
					allowSwap = new bool?(true);
					tiltProjectRequired = true;
				}
			}
			else
			{
				foreach (ToothPart matchPart in this.GetJawMatchData(jaw, new bool?(true)))
				{
					if (matchPart.IsUnregisteredFilename(true))
					{
						upperUnregistered = true;
						break;
					}
				}
				foreach (ToothPart matchPart in this.GetJawMatchData(jaw, new bool?(false)))
				{
					if (matchPart.IsUnregisteredFilename(true))
					{
						lowerUnregistered = true;
						break;
					}
				}
				bool upperRegistered = false;
				// When both sides have match data with an unregistered filename, tie-breaks are
				// tried in this order: a registered unsegmented lower part, a registered
				// unsegmented upper part, a registered lower surface, a registered upper surface.
				if (upperUnregistered && lowerUnregistered)
				{
					ToothPartType type = this.GetJawRegistrationUnsegmentedJawType(jaw, new bool?(false));
					if (jaw.AllPartsOfType(type, new bool?(false)).Any(part => !part.IsUnregisteredFilename(true)))
					{
						lowerUnregistered = false;
					}
					else if (jaw.AllPartsOfType(this.GetJawRegistrationUnsegmentedJawType(jaw, new bool?(true)), new bool?(true)).Any(part => !part.IsUnregisteredFilename(true)))
					{
						upperRegistered = true;
					}
					else if (jaw.AllPartsOfType(ToothPartType.ToothSurface, new bool?(false)).Any(part => !part.IsUnregisteredFilename(true)))
					{
						lowerUnregistered = false;
					}
					else if (jaw.AllPartsOfType(ToothPartType.ToothSurface, new bool?(true)).Any(part => !part.IsUnregisteredFilename(true)))
					{
						upperRegistered = true;
					}
				}
				// Worked case: upper unregistered and lower registered gives upperFirst = !true =
				// false, so the registered lower side is tried first; when both stay unregistered,
				// tilt projection is requested.
				if (upperRegistered)
				{
					upperFirst = true;
				}
				else if (upperUnregistered != lowerUnregistered)
				{
					upperFirst = !upperUnregistered;
				}
				else if (upperUnregistered && lowerUnregistered)
				{
					tiltProjectRequired = true;
				}
			}
			if (tiltProjectRequired)
			{
				jaw.TiltProjectRequired = new bool?(true);
				// Without a fixed-jaw swap and with no CAD parts, articulator-type or ArticVision
				// conventional antagonists allow a swap when some LowerScan part is registered by
				// both filename and flag.
				if (allowSwap == null && cadParts.Count == 0 && (DentalData.AntagonistTypeExtensionMethods.IsArticulatorType(jaw.AntagonistType) || jaw.AntagonistType == AntagonistType.ArticulatorArticVisionConventional))
				{
					foreach (ToothPart lowerScan in allLowerScans)
					{
						if (!lowerScan.IsUnregisteredFilename(true) && !lowerScan.IsUnregistered.GetValueOrDefault(false))
						{
							allowSwap = new bool?(true);
							break;
						}
					}
				}
			}
		}
		this._CurrentFromParts.Clear();
		this._CurrentToParts.Clear();
		bool found = false;
		bool swapCandidate = false;
		int pass = 0;
		// At most two passes; after a failed pass the processor-used flags are reset so the second
		// pass can pick parts again.
		while (!found && pass < 2)
		{
			// First choice: an unprocessed CAD part makes all CAD parts the targets; the sources
			// are match data on its side if it is articulator-registered, else upper-side
			// LowerScan parts.
			foreach (ToothPart cadPart in cadParts)
			{
				if (!cadPart.GetProcessorsUsed(base.GetType()))
				{
					this._CurrentToParts.AddRange(jaw.AllPartsOfType(ToothPartType.ChewToothCAD));
					if (cadPart.GetProcessorsUsed(typeof(ArticulatorRegistrationProcessor)))
					{
						this._CurrentFromParts.AddRange(this.GetJawMatchData(jaw, new bool?(cadPart.IsUpper.GetValueOrDefault(false))));
					}
					else
					{
						this._CurrentFromParts.AddRange(jaw.AllPartsOfType(ToothPartType.LowerScan, new bool?(true)));
					}
					if (this._CurrentFromParts.Count != 0 && this._CurrentToParts.Count != 0)
					{
						found = true;
						break;
					}
					this._CurrentToParts.Clear();
					this._CurrentFromParts.Clear();
				}
			}
			// Second choice, only with CAD parts and no articulator registration. It sets
			// upperFirst to true for the rest of the search, then tries upper-side LowerScans
			// against upper match data, then lower-side LowerScans as sources against upper match
			// data.
			if (!found && cadParts.Count > 0 && !articulatorRegistered)
			{
				upperFirst = true;
				List<ToothPart> upperSideLowerScans = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.LowerScan), new bool?(true));
				foreach (ToothPart lowerScan in upperSideLowerScans)
				{
					if (!lowerScan.GetProcessorsUsed(base.GetType()))
					{
						this._CurrentToParts.AddRange(upperSideLowerScans);
						this._CurrentFromParts.AddRange(this.GetJawMatchData(jaw, new bool?(true)));
						if (this._CurrentFromParts.Count != 0 && this._CurrentToParts.Count != 0)
						{
							found = true;
							break;
						}
						this._CurrentToParts.Clear();
						this._CurrentFromParts.Clear();
					}
				}
				if (!found)
				{
					List<ToothPart> lowerSideLowerScans = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.LowerScan), new bool?(false));
					foreach (ToothPart lowerScan in lowerSideLowerScans)
					{
						if (!lowerScan.GetProcessorsUsed(base.GetType()))
						{
							this._CurrentFromParts.AddRange(lowerSideLowerScans);
							this._CurrentToParts.AddRange(this.GetJawMatchData(jaw, new bool?(true)));
							if (this._CurrentFromParts.Count != 0 && this._CurrentToParts.Count != 0)
							{
								found = true;
								break;
							}
							this._CurrentToParts.Clear();
							this._CurrentFromParts.Clear();
						}
					}
				}
			}
			// The side given by upperFirst is tried first and the opposite side second. Lower scans are
			// the source here and match data is the target.
			for (int attempt = 0; !found && attempt < 2; attempt++)
			{
				bool? side = new bool?(attempt == 0 ? upperFirst : !upperFirst);
				List<ToothPart> sideLowerScans = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.LowerScan), side);
				foreach (ToothPart lowerScan in sideLowerScans)
				{
					if (!lowerScan.GetProcessorsUsed(base.GetType()))
					{
						this._CurrentToParts.AddRange(this.GetJawMatchData(jaw, side));
						this._CurrentFromParts.AddRange(sideLowerScans);
						if (this._CurrentFromParts.Count != 0 && this._CurrentToParts.Count != 0)
						{
							found = true;
							// A swap is considered only for a hit on the first side tried while a
							// swap is allowed.
							swapCandidate = allowSwap.GetValueOrDefault(false) && attempt == 0;
							break;
						}
						this._CurrentToParts.Clear();
						this._CurrentFromParts.Clear();
					}
				}
			}
			// Last choice reverses the roles: unprocessed match data on a side becomes the source,
			// and that side's LowerScan parts become the target.
			for (int attempt = 0; !found && attempt < 2; attempt++)
			{
				bool? side = new bool?(attempt == 0 ? upperFirst : !upperFirst);
				List<ToothPart> jawMatchData = this.GetJawMatchData(jaw, side);
				foreach (ToothPart matchPart in jawMatchData)
				{
					if (!matchPart.GetProcessorsUsed(base.GetType()))
					{
						this._CurrentToParts.AddRange(jaw.AllPartsOfType(ToothPartType.LowerScan, side));
						this._CurrentFromParts.AddRange(jawMatchData);
						if (this._CurrentFromParts.Count != 0 && this._CurrentToParts.Count != 0)
						{
							found = true;
							break;
						}
						this._CurrentToParts.Clear();
						this._CurrentFromParts.Clear();
					}
				}
			}
			// If nothing paired, this processor's used flag is cleared on LowerScan, CAD and all
			// match-data parts, and IsUnregistered true is turned into false before the next pass.
			if (!found)
			{
				List<ToothPart> partsToReset = jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.LowerScan, ToothPartType.ChewToothCAD));
				partsToReset.AddRange(this.GetJawMatchData(jaw, default(bool?)));
				foreach (ToothPart resetPart in partsToReset)
				{
					resetPart.ClearProcessorsUsed(base.GetType());
					bool? isUnregistered = resetPart.IsUnregistered;
					if (isUnregistered != null && isUnregistered.Value)
					{
						resetPart.IsUnregistered = new bool?(false);
					}
				}
				pass++;
			}
		}
		// Sources and targets trade places only when some target is flagged unregistered and not
		// yet processed by JawRegistrationProcessor.
		if (swapCandidate)
		{
			bool hasUnhandledUnregisteredTarget = false;
			foreach (ToothPart targetPart in this._CurrentToParts)
			{
				if (targetPart.IsUnregistered.GetValueOrDefault(false))
				{
					hasUnhandledUnregisteredTarget |= !targetPart.GetProcessorsUsed(typeof(JawRegistrationProcessor));
				}
			}
			if (hasUnhandledUnregisteredTarget)
			{
				List<ToothPart> previousToParts = new List<ToothPart>();
				previousToParts.AddRange(this._CurrentToParts);
				this._CurrentToParts.Clear();
				this._CurrentToParts.AddRange(this._CurrentFromParts);
				this._CurrentFromParts.Clear();
				this._CurrentFromParts.AddRange(previousToParts);
			}
		}
		// Lists still empty after both passes mean there is no usable pair, reported as
		// NoRegistrationParts.
		if (this._CurrentFromParts.Count == 0 || this._CurrentToParts.Count == 0)
		{
			throw new ToothProcessorException("NoRegistrationParts");
		}
		GC.KeepAlive(this);
	}

	public List<ToothPart> CurrentFromParts
	{
		get
		{
			return this._CurrentFromParts;
		}
	}

	public List<ToothPart> CurrentToParts
	{
		get
		{
			return this._CurrentToParts;
		}
	}

	/// <summary>
	/// True when any target is a ChewToothCAD part, as the first CAD choice produces.
	/// </summary>
	public bool IsBiteToCADModel
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			using (List<ToothPart>.Enumerator enumerator = this.CurrentToParts.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					if (enumerator.Current.PartType == ToothPartType.ChewToothCAD)
					{
						GC.KeepAlive(this);
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// True when any source is an UpperScan part, as in the pairing used when both UpperScan and
	/// LowerScan parts exist; UndoAction and WouldReattachExistingProcessorCallUndoAction branch on
	/// it.
	/// </summary>
	public bool IsExtraBiteScanRegistration
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			using (List<ToothPart>.Enumerator enumerator = this.CurrentFromParts.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					if (enumerator.Current.PartType == ToothPartType.UpperScan)
					{
						GC.KeepAlive(this);
						return true;
					}
				}
			}
			return false;
		}
	}

	public bool SkipOtherwiseEnforceBiteregistrationInArtigegisterWorkflow
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.m_SkipOtherwiseEnforceBiteregistrationInArtigegisterWorkflow && this.JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed(this.GetJaw());
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set
		{
			m_SkipOtherwiseEnforceBiteregistrationInArtigegisterWorkflow = value;
		}
	}

	public bool IsDoneWithAllRegistration
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			// A missing jaw counts as done, and ArticVision face or transfer antagonists never do;
			// otherwise every part of an input type must carry this processor's used flag.
			Jaw jaw = this.GetJaw();
			if (jaw == null)
			{
				return true;
			}
			AntagonistType antagonistType = jaw.AntagonistType;
			if (antagonistType == AntagonistType.ArticulatorArticVisionFace || antagonistType == AntagonistType.ArticulatorArticVisionTransfer)
			{
				return false;
			}
			using (List<ToothPart>.Enumerator enumerator = jaw.AllPartsOfTypes(this.GetInputParts()).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					if (!enumerator.Current.GetProcessorsUsed(base.GetType()))
					{
						GC.KeepAlive(this);
						return false;
					}
				}
			}
			return true;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool ReSaveScanInfoFile(ToothPart lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered)
	{
		// Returns false when no IResaveScanInfoService is registered; otherwise it returns the
		// service's result.
		IResaveScanInfoService dependency = DependencyLocator.GetDependency<IResaveScanInfoService>();
		return dependency != null && dependency.ReSaveScanInfoFile(lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered);
	}

	public void UndoIsUnregisteredBackup()
	{
		// Processor flags come back first, then the recorded antagonist type with its change
		// event, then each backed-up IsUnregistered value.
		base.UndoActionBackup.UndoProcessorAppliedFlags();
		if (base.ApplicableTeeth.Count > 0)
		{
			Jaw jaw = base.ApplicableTeeth[0].Jaw;
			if (this.OldAntagonistType != null)
			{
				jaw.AntagonistType = this.OldAntagonistType.Value;
				jaw.RaiseOnAntagonistTypeChanged();
			}
		}
		using (Dictionary<ToothPart, bool?>.KeyCollection.Enumerator enumerator = this.IsUnregisteredBackup.Keys.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				ToothPart toothPart = enumerator.Current;
				bool? isUnregistered = this.IsUnregisteredBackup[toothPart];
				toothPart.IsUnregistered = isUnregistered;
			}
		}
		GC.KeepAlive(this);
	}

	public override bool? WouldReattachExistingProcessorCallUndoAction()
	{
		// Reports true only for a computed pairing whose sources include an UpperScan part.
		if (this._CurrentFromParts.Count == 0 || this._CurrentToParts.Count == 0)
		{
			GC.KeepAlive(this);
			return new bool?(false);
		}
		if (this.IsExtraBiteScanRegistration)
		{
			return new bool?(true);
		}
		return new bool?(false);
	}

	public void UndoBiteRegisterAskUserForReferenceResultForceClear(ToothPart tp)
	{
		// Queuing the same part again has no further effect.
		this._UndoBiteRegisterAskUserForReferenceResultForceClear[tp] = true;
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed(Jaw jaw)
	{
		// All four must hold: the setting is on, the jaw is present, the class is exact, and at
		// least one CAD part was registered by ArticulatorRegistrationProcessor.
		if (!DentalData.Config.ApplicationSettings.JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed)
		{
			GC.KeepAlive(this);
			return false;
		}
		if (jaw == null)
		{
			return false;
		}
		if (base.GetType() != typeof(JawRegistrationProcessor))
		{
			GC.KeepAlive(this);
			return false;
		}
		List<ToothPart> cadParts = jaw.AllPartsOfTypes(ToothPartType.ChewToothCAD);
		if (cadParts != null && cadParts.Count != 0)
		{
			using (List<ToothPart>.Enumerator enumerator = cadParts.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					if (enumerator.Current.GetProcessorsUsed(typeof(ArticulatorRegistrationProcessor)))
					{
						GC.KeepAlive(this);
						return true;
					}
				}
			}
			return false;
		}
		GC.KeepAlive(this);
		return false;
	}

	protected void StoreIsUnregisteredBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExisting)
	{
		Jaw jaw = this.GetJaw();
		if (jaw != null)
		{
			List<ToothPart> parts = jaw.AllParts;
			for (int i = 0; i < parts.Count; i++)
			{
				ToothPart toothPart = parts[i];
				// Without overwriting, parts already in the snapshot keep their first value, while
				// parts added since are recorded.
				if (overWriteExisting || !this.IsUnregisteredBackup.ContainsKey(toothPart))
				{
					this.IsUnregisteredBackup[toothPart] = toothPart.IsUnregistered;
				}
			}
			GC.KeepAlive(this);
		}
	}

	protected virtual ToothPartType GetJawRegistrationUnsegmentedJawType(Jaw jaw, bool? IsUpperOrLower)
	{
		// JawRegSrc is chosen when a JawRegSrc part on the side has no positive
		// DuplicateDentureJawCreated counter; if all are marked, JawRegSrcAntag1 is chosen when
		// present; otherwise JawRegSrc anyway.
		foreach (ToothPart toothPart in jaw.AllPartsOfTypes(ToothPartType.JawRegSrc, IsUpperOrLower))
		{
			int? meshData_Int = toothPart.GetMeshData_Int("DuplicateDentureJawCreated");
			if (meshData_Int.GetValueOrDefault(0) <= 0)
			{
				GC.KeepAlive(this);
				return ToothPartType.JawRegSrc;
			}
		}
		if (jaw.AllPartsOfTypes(ToothPartType.JawRegSrcAntag1, IsUpperOrLower).Count > 0)
		{
			GC.KeepAlive(this);
			return ToothPartType.JawRegSrcAntag1;
		}
		return ToothPartType.JawRegSrc;
	}

	public static List<ToothPart> GetJawMatchData(Jaw jaw, bool? upperOrLower, ToothPartTypeCollection in_TypesOfJawMatchDataOrNullptrForTypesOfJawMatchDataForJawScansAllKnown)
	{
		List<ToothPart> matchData = new List<ToothPart>();
		// A null type set falls back to the static all-known set.
		ToothPartTypeCollection toothPartTypeCollection = in_TypesOfJawMatchDataOrNullptrForTypesOfJawMatchDataForJawScansAllKnown ?? JawRegistrationProcessor.TypesOfJawMatchDataForJawScans_AllKnownTypes;
		foreach (ToothPart toothPart in jaw.AllPartsOfType(toothPartTypeCollection, upperOrLower))
		{
			// The filter applies only when the set includes JawRegSrc: a BiteScanPreAlignedUpper
			// part is then kept only if some tooth has neither JawRegSrc nor JawRegTgt. Example:
			// with teeth A with JawRegSrc and B with neither, it is kept; with both teeth having
			// JawRegSrc, it is dropped.
			if (toothPart.PartType == ToothPartType.BiteScanPreAlignedUpper && toothPartTypeCollection.Contains(ToothPartType.JawRegSrc))
			{
				bool hasToothWithoutJawScan = false;
				foreach (Tooth tooth in toothPart.Teeth)
				{
					if (tooth[ToothPartType.JawRegSrc] == null && tooth[ToothPartType.JawRegTgt] == null)
					{
						hasToothWithoutJawScan = true;
						break;
					}
				}
				if (!hasToothWithoutJawScan)
				{
					continue;
				}
			}
			matchData.Add(toothPart);
		}
		return matchData;
	}

	public virtual List<ToothPart> GetJawMatchData(Jaw jaw, bool? upperOrLower)
	{
		// Virtual, so a derived processor can change which parts count as match data wherever
		// CalculateFromToParts and GetApplicableTeeth use it.
		List<ToothPart> result = JawRegistrationProcessor.GetJawMatchData(jaw, upperOrLower, this.m_TypesOfJawMatchData);
		GC.KeepAlive(this);
		return result;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// The return inside try still runs the finally, so base.Dispose(true) follows the managed
		// cleanup even if that cleanup throws.
		if (disposing)
		{
			try
			{
				this.DisposeManagedState();
				return;
			}
			finally
			{
				base.Dispose(true);
			}
		}
		// Without disposing, the backups are still emptied before base.Dispose(false).
		try
		{
			this.ReleaseBackups();
		}
		finally
		{
			base.Dispose(false);
		}
	}

	static JawRegistrationProcessor()
	{
		// Seven types; this runs before any instance constructor, which reads this set.
		JawRegistrationProcessor.TypesOfJawMatchDataForJawScans_AllKnownTypes = new ToothPartTypeCollection(new ToothPartType[]
		{
			ToothPartType.UpperScan,
			ToothPartType.JawRegSrc,
			ToothPartType.JawRegTgt,
			ToothPartType.ToothCrown,
			ToothPartType.ToothSurface,
			ToothPartType.BiteScanPreAlignedUpper,
			ToothPartType.JawRegSrcAntag1
		});
	}
}
