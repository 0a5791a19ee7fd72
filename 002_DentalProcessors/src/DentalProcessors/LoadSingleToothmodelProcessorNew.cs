/*
 * Loads a library tooth model for one prepared tooth and places it against the scanned neighbour
 * teeth that have been segmented on its mesial and distal sides. The neighbour Tooth objects are
 * built lazily as placeholders from the current tooth's number. Click points, their automatic
 * flags and the estimated mesial axis are stored as named values in an undo/redo sync model rather
 * than in fields. PrepareAction must run first: it reads the occlusal axis, creates the parts that
 * hold segmentations, allocates the native placement buffer and initialises the estimator.
 * LoadLibrary then collects the current tooth, its bridge pontics and any segmented neighbours,
 * loads their library models, flips the set when the occlusal axis points down, and registers it
 * against the neighbours. UndoAction restores the saved scan matrix and removes the pontic models
 * before calling the base undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Ioc;
using DentalConfig.Services.UI;
using DentalConstruction;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalProcessors;
using DentalProcessors.Models.Interface.Services;
using DentalServices;
using static DentalConfig.Ioc.DependencyLocator;

namespace DentalProcessors;

public partial class LoadSingleToothmodelProcessorNew : LoadToothmodelProcessor
{
    /// <summary>
    /// Static, so one value is shared by every instance of this processor.
    /// </summary>
    public static int NeighborCorrectionTextureID = 2;
    /// <summary>
    /// Static and shared by all instances; a write from any processor is seen by every other one.
    /// </summary>
    public static float approximal_contact_intersection = 0f;

    #region class members
    /// <summary>
    /// Within this class it is used only to raise the trace assertion when a tooth turns up in no
    /// bridge at all.
    /// </summary>
    private IUIMessagingService _uiMessager = new UIWindowsMessagingService();
    /// <summary>
    /// Resolved once, when the field is initialised. Every synced property below calls it without a
    /// null check, so it must resolve to a real service before any of them is read or written.
    /// </summary>
    private IUndoRedoSyncedMetadataService? UndoRedoSyncService = DependencyLocator.GetDependency<IUndoRedoSyncedMetadataService>();
    /// <summary>
    /// Holds a zeroed native ToothPlacement from NativeMemory.AllocZeroed. The constructor
    /// allocates it, and PrepareAction allocates it again only if the pointer is null at that
    /// point.
    /// </summary>
    private unsafe ToothPlacement* toothPlacement = null;
    private bool initialised = false;
    private int distalToothNumber;

    private DentalBaseDotNet.Vec3 distalPos = new();
    private int mesialToothNumber;
    private DentalBaseDotNet.Vec3 mesialPos = new();
    private DentalBaseDotNet.Vec3 axisOcclusalForSegmentation = new();
    /// <summary>
    /// UndoAction writes this matrix back onto m_backupOfToothPlacementScanData under the per-tooth
    /// key, but only when that part is non-null.
    /// </summary>
    private Matrix4? m_backupOfToothPlacementMatrixInScanData = null;
    private ToothPart? m_backupOfToothPlacementScanData = null;

    private float libraryMesialHeightDifference = 0.0f;
    private float libraryDistalHeightDifference = 0.0f;

    private float _maxDistForFindingOverlappingVertices =0.02f;
    /// <summary>
    /// Cache behind CurrentTooth. It is filled from ApplicableTeeth[0] on first access and kept
    /// after that.
    /// </summary>
    private Tooth m_currentTooth = null;
    /// <summary>
    /// Placeholder teeth cached by MesialNeighbor and DistalNeighbor. They are not the Tooth
    /// objects held by the jaw.
    /// </summary>
    private Tooth mesialTooth = null;
    private Tooth distalTooth = null;

    /// <summary>
    /// Segmentation references returned by MesialJawScan and DistalJawScan; swapJawScanParts
    /// exchanges them.
    /// </summary>
    private ToothPart jawScanOfMesialSegmented = null;
    private ToothPart jawScanOfDistalSegmented = null;
    /// <summary>
    /// Added to the undo/redo part list by InitBackupForTPs.
    /// </summary>
    private ToothPart segmentedMesialTp = null;
    private ToothPart segmentedDistalTp = null;

    private ToothPart m_segmentedCurrentInlayTp = null;
    private ToothPart bestFitLibTooth = null;
    private ToothPart bestFitMesialSupport = null;
    private ToothPart bestFitDistalSupport = null;
    /// <summary>
    /// Backing field of SecondSegmented. Dispose and null handling go through
    /// RemoveSecondNeighborSegmentedTooth.
    /// </summary>
    public ToothPart _secondSegmented = null;
    /// <summary>
    /// The extra neighbour whose library model LoadAndPlaceSecondConsecutiveLibraryTooth returns.
    /// GetCenterOfSegmentation maps it to SecondSegmented.
    /// </summary>
    private Tooth _secondNeighbor = null;

    /// <summary>
    /// Gathers the parts that Debug_ShowMeshesForRegisterWithTwoConsecutiveNeighbors makes visible.
    /// </summary>
    private List<ToothPart> _partsInDebugViz = new List<ToothPart>();

    /// <summary>
    /// Groups a registration transform with the segmented scan part and the library part it aligns.
    /// </summary>
    private struct NeighborRegisterInfo
    {
        public Matrix4 transform;
        public ToothPart segmented;
        public ToothPart library;
    }

    private nint meshBackup = new();

    private float libraryHeighDifferenceMesial;
    private float libraryHeighDifferenceDistal;

    /// <summary>
    /// Snapshot of ApplicableTeeth taken in FinalizeAction before the base finalisation runs.
    /// </summary>
    private readonly List<Tooth> LastTeeth = new();

    private int debugInt = 0;

    private CanvasObject debug_canvas = null;

    /// <summary>
    /// Created on first access through UndoRedo.
    /// </summary>
    private UndoRedoControlInformation _undoRedo = null;
    /// <summary>
    /// Created on first access through SyncModel from UndoRedo, and used as the store for every
    /// synced property.
    /// </summary>
    public IUndoRedoSyncMetadataModel _syncModel = null;
    private Models.Interface.IAutoArticulatorProcessor m_UsedAutoArticulatorProcessor;
    private HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming m_OnTheFlyInstantMorphingHelper;
    #endregion

    #region properties
    /// <summary>
    /// Returns the CurrentTooth part of type GASristningsmarkering, or null when the tooth has
    /// none. GC.KeepAlive(this) keeps the processor reachable until after the lookup returns, so a
    /// finalizer cannot run during that call; the same pattern recurs throughout the class.
    /// </summary>
    private ToothPart? MinThicknessMarker { get { var r = CurrentTooth.GetPartByType(ToothPartType.GASristningsmarkering); GC.KeepAlive(this); return r; } }
    private bool MinThicknessExists { get { var r = MinThicknessMarker != null; GC.KeepAlive(this); return r; } }

    /// <summary>
    /// Stored in the sync model under its own name. It reads as Vec3.NaN until something sets it,
    /// so callers must check for NaN rather than for a zero vector.
    /// </summary>
    private Vec3 EstimatedMesialAxisFromAlignment
    {
        get
        {
            var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, Vec3.NaN, ("EstimatedMesialAxisFromAlignment")); GC.KeepAlive(this); return r;
        }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("EstimatedMesialAxisFromAlignment")); GC.KeepAlive(this); }
    }

    /// <summary>
    /// Counts calls to FlipEstimatedMesialAxis. It is stored under the key
    /// "MesialAxisEstimateInversionCount", not under the property name, and defaults to 0.
    /// </summary>
    private int EstimatedMesialAxisFromAlignmentInversionCount
    {
        get { var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, 0, ("MesialAxisEstimateInversionCount")); GC.KeepAlive(this); return r; }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("MesialAxisEstimateInversionCount")); GC.KeepAlive(this); }
    }

    /// <summary>
    /// Vec3.NaN means no mesial click has been stored yet. Writes should go through SetClickPoint
    /// so the automatic flag stays paired with the point.
    /// </summary>
    public Vec3 MesialClickPoint
    {
        get { var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, Vec3.NaN, "MesialClickPoint"); GC.KeepAlive(this); return r; }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("MesialClickPoint")); GC.KeepAlive(this); }
    }

    /// <summary>
    /// Distal counterpart of MesialClickPoint; it is also NaN until set.
    /// </summary>
    public Vec3 DistalClickPoint
    {
        get { var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, Vec3.NaN, "DistalClickPoint"); GC.KeepAlive(this); return r; }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("DistalClickPoint")); GC.KeepAlive(this); }
    }

    /// <summary>
    /// Defaults to false, so a point with no stored flag counts as a manual click.
    /// </summary>
    public bool MesialClickWasAutomatic
    {
        get { var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, false, "MesialClickWasAutomatic"); GC.KeepAlive(this); return r; }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("MesialClickWasAutomatic")); GC.KeepAlive(this); }
    }

    public bool DistalClickWasAutomatic
    {
        get { var r = UndoRedoSyncService.GetSyncedValueOrDefault(SyncModel, false, "DistalClickWasAutomatic"); GC.KeepAlive(this); return r; }
        set { UndoRedoSyncService.SetSyncedValueWithoutSynchronizer(SyncModel, value, ("DistalClickWasAutomatic")); GC.KeepAlive(this); }
    }

    /// <summary>
    /// returns process_new specific info about whether a click was placed automatically or not. 
    /// </summary>
    public bool ClickWasAutomatic(bool mesialElseDistal)
    {
        if (mesialElseDistal) return this.MesialClickWasAutomatic;
        else return DistalClickWasAutomatic;
    }

    /// <summary>
    /// Single point for calling these two functions to avoid forgetting to one of them, whenever a click position is changed. 
    /// </summary>
    public void SetClickPoint(Vec3 clickPoint, bool mesialElseDistal, bool wasAutomatic)
    {
        // Each branch writes the point and its flag together, so the two values of one side cannot
        // fall out of step.
        if (mesialElseDistal)
        {
            MesialClickPoint = clickPoint;
            MesialClickWasAutomatic = wasAutomatic;
        }
        else
        {
            DistalClickPoint = clickPoint;
            DistalClickWasAutomatic = wasAutomatic;
        }
    }

    /// <summary>
    /// Used to get a reference model for segmentation of the to be loaded tooth. 
    /// </summary>
    public ToothPart? MesialJawScan
    {
        get
        {
            ToothPart part;
            // Prefers the mesial segmentation scan and falls back to the distal one. Only when
            // both are null does it search the jaw.
            var returnPart = jawScanOfMesialSegmented ?? jawScanOfDistalSegmented;
            if (returnPart == null)
            {
                foreach (var partTemp in GetJaw().AllParts)
                {
                    // Takes the first jaw part that has a preparation type and sits on the same
                    // jaw side as the current tooth, treating an unknown IsUpper as lower. For an
                    // upper current tooth with parts [lower Prepared, upper InlayPreparation], it
                    // returns the InlayPreparation. If nothing matches, the result is null.
                    if (PartsPossibleForSegmentation.Contains(partTemp.PartType) && (partTemp.IsUpper ?? false) == (CurrentTooth.IsUpper ?? false))
                    {
                        part = partTemp;
                        GC.KeepAlive(this); return part;
                    }
                }
            }
            return returnPart;
        }
    }

    /// <summary>
    /// Used to get a reference model for segmentation of the to be loaded tooth. 
    /// </summary>
    public ToothPart? DistalJawScan
    {
        get
        {
            ToothPart part;
            // Same as MesialJawScan, except the distal scan is tried before the mesial one.
            var returnPart = jawScanOfDistalSegmented ?? jawScanOfMesialSegmented;
            if (returnPart == null)
            {
                foreach (var partTemp in GetJaw().AllParts)
                {
                    if (PartsPossibleForSegmentation.Contains(partTemp.PartType) && (partTemp.IsUpper ?? false) == (CurrentTooth.IsUpper ?? false))
                    {
                        part = partTemp;
                        GC.KeepAlive(this); return part;
                    }
                }
            }
            return returnPart;
        }
    }

    /// <summary>
    /// Only this class can replace the part; outside code can only read it.
    /// </summary>
    public ToothPart? SecondSegmented { get => _secondSegmented; private set => this._secondSegmented = value; }

    /// <summary>
    /// Indicates of two neighbors were segmented.
    /// </summary>
    public bool BothToothSegmented { get => (this.DistalSegmented != null && MesialSegmented != null) ? true : false; }

    /// <summary>
    /// Indicates of any neighbor was segmented.
    /// </summary>
    public bool OneToothSegmented { get => (this.DistalSegmented == null && MesialSegmented == null) ? false : true; }

    /// <summary>
    /// Indicates if only one neighbor was segmented
    /// </summary>
    public bool OnlyOneToothSegmented { get => ((this.DistalSegmented == null ? 0 : 1) ^ (MesialSegmented == null ? 0 : 1)) == 1 ? true : false; }

    /// <summary>
    /// Builds a new collection on every read, so a caller that changes the result does not change
    /// what later calls return.
    /// </summary>
    public ToothPartTypeCollection PartsPossibleForSegmentation
    {
        get
        {
            return new ToothPartTypeCollection(ToothPartType.Prepared, ToothPartType.AddonPreparation, ToothPartType.InlayPreparation, ToothPartType.OnlayPreparation);
        }
    }

    public Tooth CurrentTooth
    {
        get
        {
            // Once filled, the cache is not refreshed if ApplicableTeeth changes later. When
            // ApplicableTeeth is empty the result stays null, and the many members that
            // dereference CurrentTooth will then throw.
            if (m_currentTooth == null)
            {
                if (ApplicableTeeth.Count > 0)
                {
                    m_currentTooth = ApplicableTeeth[0];
                }
            }
            GC.KeepAlive(this); return m_currentTooth;
        }
    }

    public Tooth? DistalNeighbor
    {
        get
        {
            if (distalTooth == null)
            {
                // The distal neighbour is the next number in the same quadrant, for example 16
                // gives 17. The new Tooth is marked ExtractedOrImplant and attached to the jaw,
                // but it is not looked up in the jaw.
                var distalToothNumber = CurrentTooth.ToothNumber + 1;
                if (ToothSorter.INVALID_TOOTH_NUMBER(distalToothNumber))
                {
                    // Nothing is cached on this path, so the number is checked again on the next
                    // read.
                    GC.KeepAlive(this); return null;
                }
                distalTooth = new Tooth(distalToothNumber)
                {
                    ReconstructionType = ReconstructionType.ExtractedOrImplant,
                    Jaw = GetJaw()
                };
            }
            GC.KeepAlive(this); return distalTooth;
        }
    }

    public Tooth? MesialNeighbor
    {
        get
        {
            if (mesialTooth == null)
            {
                var mesialToothNumber = CurrentTooth.ToothNumber - 1;
                // The first tooth in a quadrant has its mesial neighbour across the midline, at
                // position 1 of the opposed quadrant. With tooth 11 and OpposedQuadrant 2, this
                // gives 21; tooth 13 simply gives 12.
                if (((CurrentTooth.PositionInQuadrant - 1) == 0)) mesialToothNumber = CurrentTooth.OpposedQuadrant * 10 + 1;
                if (ToothSorter.INVALID_TOOTH_NUMBER(mesialToothNumber))
                {
                    GC.KeepAlive(this); return null;
                }
                mesialTooth = new Tooth(mesialToothNumber)
                {
                    ReconstructionType = ReconstructionType.ExtractedOrImplant,
                    Jaw = GetJaw()
                };
            }
            GC.KeepAlive(this); return mesialTooth;
        }
    }

    public Tooth? RealDistalNeighbor
    {
        get
        {
            // Unlike DistalNeighbor, this property caches nothing and returns whatever the jaw
            // indexer holds for that number.
            var distalToothNumber = CurrentTooth.ToothNumber + 1;
            if (!ToothSorter.VALID_TOOTH_NUMBER(distalToothNumber)) { GC.KeepAlive(this); return null; }
            var distalTooth = GetJaw()[distalToothNumber];
            GC.KeepAlive(this); return distalTooth;
        }
    }

    public Tooth? RealMesialNeighbor
    {
        get
        {
            var mesialToothNumber = CurrentTooth.ToothNumber - 1;
            // Uses the same midline rule as MesialNeighbor, but returns the jaw's own tooth.
            if ((CurrentTooth.PositionInQuadrant - 1) == 0) mesialToothNumber = CurrentTooth.OpposedQuadrant * 10 + 1;
            if (!ToothSorter.VALID_TOOTH_NUMBER(mesialToothNumber)) { GC.KeepAlive(this); return null; }
            var mesialTooth = GetJaw()[mesialToothNumber];
            GC.KeepAlive(this); return mesialTooth;
        }
    }

    public ToothPart? MesialLibTP
    {
        get
        {
            // Passes the placeholder neighbour to GetLibraryModel, so the result is the library
            // model attached to that placeholder.
            return GetLibraryModel(MesialNeighbor);
        }
    }

    public ToothPart DistalLibTP
    {
        get
        {
            if (DistalNeighbor == null) return null;
            return GetLibraryModel(DistalNeighbor);
        }
    }

    public ToothPart CurrentLibTP
    {
        get
        {
            return GetLibraryModel(CurrentTooth);
        }
    }

    public ToothPart? CurrentInlayTP
    {
        get
        {
            ToothPart part;
            // An Inlay takes precedence over an Onlay; when the tooth has neither, the result is
            // null.
            if (CurrentTooth[ToothPartType.Inlay] != null) part = CurrentTooth[ToothPartType.Inlay];
            else part = CurrentTooth[ToothPartType.Onlay];
            GC.KeepAlive(this); return part;
        }
    }

    public ToothPart? MesialInlayTP
    {
        get
        {
            // Uses the placeholder only for its number and then looks up the jaw's real tooth.
            // That tooth is null when the jaw has nothing at that position.
            var mesialTooth = GetJaw()[MesialNeighbor.ToothNumber];
            if (mesialTooth == null)
            {
                GC.KeepAlive(this); return null;
            }
            ToothPart part;
            if (mesialTooth[ToothPartType.Inlay] != null) part = mesialTooth[ToothPartType.Inlay];
            else part = mesialTooth[ToothPartType.Onlay];
            GC.KeepAlive(this); return part;
        }
    }

    public ToothPart? DistalInlayTP
    {
        get
        {
            if (DistalNeighbor == null) return null;
            var distalTooth = GetJaw()[DistalNeighbor.ToothNumber];
            if (distalTooth == null)
            {
                GC.KeepAlive(this); return null;
            }
            ToothPart part;
            if (distalTooth[ToothPartType.Inlay] != null) part = distalTooth[ToothPartType.Inlay];
            else part = distalTooth[ToothPartType.Onlay];
            GC.KeepAlive(this); return part;
        }
    }

    public ToothPart? PreparationTP
    {
        get
        {
            // Picks the first part found in this order: Stump, Inlay, EndocrownStump, CrownStub,
            // BridgePreweld, Scanbody, Implant, then an opposing tooth model only if it is a
            // copied model. After that it uses whatever GetPartForInput returns.
            var part = CurrentTooth[ToothPartType.Stump];
            if (part == null)
            {
                part = CurrentTooth[ToothPartType.Inlay];
                if (part == null)
                {
                    part = CurrentTooth[ToothPartType.EndocrownStump];
                    if (part == null)
                    {
                        part = CurrentTooth[ToothPartType.CrownStub];
                        if (part == null)
                        {
                            part = CurrentTooth[ToothPartType.BridgePreweld];
                            if (part == null)
                            {
                                part = CurrentTooth[ToothPartType.Scanbody];
                                if (part == null)
                                {
                                    part = CurrentTooth[ToothPartType.Implant];
                                    if (part == null)
                                    {
                                        if (CurrentTooth[ToothPartType.ToothModelOpposing]?.IsCopiedToothModel() == true)
                                        {
                                            part = CurrentTooth[ToothPartType.ToothModelOpposing];
                                        }
                                        if (part == null)
                                        {
                                            part = GetPartForInput(CurrentTooth);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return part;
        }
    }

    public UndoRedoControlInformation UndoRedo
    {
        get
        {
            if (_undoRedo == null)
            {
                // Created on first use, so SyncModel and every synced property share this one
                // instance.
                _undoRedo = new UndoRedoControlInformation();
            }
            return _undoRedo;
        }
    }

    public IUndoRedoSyncMetadataModel SyncModel
    {
        get
        {
            if (_syncModel == null)
            {
                // The sync object is built from UndoRedo, so every synced value belongs to that
                // undo/redo context.
                _syncModel = UndoRedoSyncService.CreateSyncObject(UndoRedo);
            }

            GC.KeepAlive(this); return _syncModel;
        }
    }

    public override bool HasValidModelToothPlacement
    {
        // A placement counts as valid exactly when a library model exists for the current tooth.
        get { return CurrentLibTP != null; }
    }
    #endregion

    public unsafe LoadSingleToothmodelProcessorNew() : base()
    {
        // ControlTypeName is cleared first and then set to the fully qualified type name of the
        // processor control.
        this.ControlTypeName = null;
        this.MultithreadAction = false;
        this.ControlTypeName = "DentalProcessorControls.LoadSingleToothmodelProcessorNewControl";
        m_ForbiddenWithReconstructions = true;
        this.JawMovementAllowed = false;
        m_ShowWarningOnLoadExisting = false;
        this.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;
        // The buffer comes from native memory, which the garbage collector does not track.
        this.toothPlacement = (ToothPlacement*)NativeMemory.AllocZeroed((nuint)sizeof(ToothPlacement));

        base.AsyncSettings.RenderCopiesForModifiedParts = false;
        base.AsyncSettings.ShowBusyControlWhileRunning = false;
        AsyncSettings.EnableViewerObjectInteraction = true;
    }

    private void DisposeOwnedResources()
    {
        // Runs Cleanup first, then disposes the articulator processor only if it implements
        // IDisposable, and finally drops the reference either way.
        this.Cleanup();
        if (this.UsedAutoArticulatorProcessor != null)
        {
            (this.UsedAutoArticulatorProcessor as IDisposable)?.Dispose();
            this.UsedAutoArticulatorProcessor = null;
        }
    }

    /// <summary>
    /// when there are no available library parts then show us the way out
    /// </summary>
    public override bool? GetAutoAcceptOnWizardClose()
    {
        foreach (var tooth in ApplicableTeeth)
        {
            // The condition does not use the loop variable. It returns false as soon as at least
            // one applicable tooth exists while the current library model is loaded but hidden;
            // with no applicable teeth, the base result is used.
            if (CurrentLibTP != null && CurrentLibTP.Visible == false)
            {
                GC.KeepAlive(this); return false;
            }
        }
        return base.GetAutoAcceptOnWizardClose();
    }

    public override ToothPartTypeCollection GetInputParts()
    {
        // Adds BridgePreweld, Scanbody, EndocrownStump and Implant to the standard preparations,
        // so those bases are also accepted as input.
        var parts = ToothPartTypeCollection.Preparations;
        parts.Add(ToothPartType.BridgePreweld); // for GD9.20 - 20536
        parts.Add(ToothPartType.Scanbody); // for GD9.180 - 20718
        parts.Add(ToothPartType.EndocrownStump); // for GD9.100 - 20662
        parts.Add(ToothPartType.Implant);
        GC.KeepAlive(this); return parts;
    }

    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
        // When both on-the-fly helper settings are on, every part type except this processor's own
        // modified parts is reported as indirectly modified. Otherwise the base set is used,
        // extended with the preparation scans and the GASristningsmarkering marker.
        if (DentalData.Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperToolsActive && DentalData.Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperAllowDynamicOcclusion)
        {
            // modifies everything but the own processor's modified partys. 
            var retVal = ToothPartTypeCollection.All.Minus(this.GetModifiedParts());
            GC.KeepAlive(this); return retVal;
        }
        else
        {
            var ret = base.GetModifiedPartsIndirectly();
            ret.Add(ToothPartType.Prepared);
            ret.Add(ToothPartType.AddonPreparation);
            ret.Add(ToothPartType.GASristningsmarkering);
            GC.KeepAlive(this); return ret;
        }
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
        // Declares the two jaw-level construction parameters that this processor changes.
        ConstructionParamCollection r = new ConstructionParamCollection(ConstructionParam.SaveToneJaw, ConstructionParam.ToothModelOpposing_Jaw);
        GC.KeepAlive(this); return r;
    }

    public override void FinalizeAction()
    {
        // The snapshot is taken before base.FinalizeAction, so it reflects the teeth as they were
        // when the action was applied.
        this.LastTeeth.Clear();
        this.LastTeeth.AddRange(this.ApplicableTeeth);
        base.FinalizeAction();
    }

    public override unsafe void PrepareAction()
    {
        // Base preparation runs first; the axis, the segmentation holders and the estimator all
        // depend on the current tooth it sets up.
        base.PrepareAction();
        var p_InitSingleToothModelNew = CurrentTooth.AxisOcclusalForSegmentation;
        this.axisOcclusalForSegmentation = p_InitSingleToothModelNew;

        this.CreatePartsToHoldSegmentations();

        // Allocates again only when the pointer is null, so a buffer that still exists is reused.
        if (this.toothPlacement == null) this.toothPlacement = (ToothPlacement*)NativeMemory.AllocZeroed((nuint)sizeof(ToothPlacement));

        // The estimator is initialised with the jaw only once; TiltMesialAxisEstimator asserts
        // that this has happened.
        if (!this.estimator.IsInitialized)
        {
            this.estimator.init(GetJaw());
        }
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
        // Takes pontics out of the base forbidden set, so bridges with pontics stay allowed.
        var ret = base.GetForbiddenParts();
        var ps = ToothPartTypeCollection.Pontics;
        var s = ret.Minus(ps);

        GC.KeepAlive(this); return s;
    }

    public override void UndoAction()
    {
        // Writes the saved matrix back under the key
        // "LoadSingleToothAutoPlacementScanMatrixOfTooth_" plus the tooth number, for example
        // "_36".
        if (m_backupOfToothPlacementScanData != null && CurrentTooth != null)
        {
            m_backupOfToothPlacementScanData.SetMeshData_Matrix4($"LoadSingleToothAutoPlacementScanMatrixOfTooth_{CurrentTooth.ToothNumber}", this.m_backupOfToothPlacementMatrixInScanData);
        }

        // The articulator undo and the removal of pontic library models both happen before the
        // base undo runs.
        if (UsedAutoArticulatorProcessor != null)
        {
            UsedAutoArticulatorProcessor.UndoAction();
        }

        RemovePontics();
        base.UndoAction();
    }

    public override void UndoActionStoreBackup(bool overWriteExistingBackup)
    {
        base.UndoActionStoreBackup(overWriteExistingBackup);

        // Also backs up every tooth in the current tooth's bridge that is not an applicable tooth,
        // because pontic models of those teeth can be changed too. The lock serialises concurrent
        // backups on this processor.
        if (!IsTemporaryProcessorSoDontStoreBackupsAtAll)
        {
            // get all remaining teeth and store backup when needed
            lock (this)
            {
                Tooth t = null;
                foreach (var thisBridge in ToothSorter.FindBridge(CurrentTooth))
                {
                    if (ApplicableTeeth.Contains(thisBridge)) continue;
                    t = thisBridge;
                    if (t != null) UndoActionStoreBackup(t, overWriteExistingBackup);
                }
            }
        }
    }

    public override bool IsAvailableInImplantPlanning
    {
        get { return false; }
    }

    /// <summary>
    /// Checks that the tooth is not part of a bridge with more than one non pontic tooth.
    /// </summary>
    /// <param name="tooth">Thooth to check.</param>
    /// <returns>true if no bridge of the tooth holds more than one non pontic tooth.</returns>
    public bool IsNotPartOfMultiToothBridgeIgnoringFreeHangingPontics(Tooth tooth)
    {
        var bridge = new List<Tooth> { tooth };
        // Every bridge found is searched, whatever its connector flags or reconstruction types.
        var jaw = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(bridge, false, ReconstructionTypeCollection.TeethWithoutReconstruction);
        if (jaw.Count == 0) { this._uiMessager.TraceAssert("how can a tooth not be in any bridge? Just the tooth itself should be a bridge"); GC.KeepAlive(this); return false; }

        foreach (var bri in jaw)
        {
            // One-tooth bridges are skipped. For the bridge [14, 15 pontic, 16], there are 3 teeth
            // and 1 pontic, so 2 non-pontic teeth and the result is false; [15, 16 pontic] leaves
            // 1 and passes.
            if (bri.Count > 1)
            {
                var listOfPontics = 0;

                foreach (var tt in bri)
                {
                    if (IsPontic(tt, false)) listOfPontics++;
                }

                if ((bri.Count - listOfPontics) > 1)
                {
                    // more than one non pontic tooth, so the tooth is part of a multi tooth bridge.
                    GC.KeepAlive(this); return false;
                }
            }
        }
        // no multi tooth bridge found, return true.
        GC.KeepAlive(this); return true;
    }

    public void Debug_ShowMeshesForRegisterWithTwoConsecutiveNeighbors(ToothPart libraryPartFirst, ToothPart libraryPartSecond)
    {
        libraryPartFirst.IsAddedToViewer = true;
        libraryPartFirst.Visible = true;
        libraryPartFirst.NameShort = "library tooth first";
        libraryPartFirst.VisibilityGroupName = "[DEBUG] library model for registration with two consecutive neighbors";

        libraryPartSecond.IsAddedToViewer = true;
        libraryPartSecond.Visible = true;
        libraryPartSecond.NameShort = "library tooth second";
        libraryPartSecond.VisibilityGroupName = "[DEBUG] library model for registration with two consecutive neighbors";

        RenderMaterial renderMaterial = new RenderMaterial();
        renderMaterial.ColorDiffuse = Color.Gold;
        renderMaterial.ColorSpecular = Color.White;
        renderMaterial.ColorShininess = 0.6;
        // SecondSegmented must already exist; it is coloured gold so it stands apart from the two
        // library parts.
        SecondSegmented.RenderMaterial = renderMaterial;
        SecondSegmented.Visible = true;

        _partsInDebugViz.Add(libraryPartFirst);
        _partsInDebugViz.Add(libraryPartSecond);
        _partsInDebugViz.Add(SecondSegmented);
        GC.KeepAlive(this);
    }

    public void LoadAndPlaceLibraryTeeth(List<Tooth> registerTeeth)
    {
        // The mesial segmentation is preferred, and the distal one is used when there is no mesial
        // segmentation.
        var workMesial = (MesialSegmented != null) ? MesialSegmented : DistalSegmented;
        var needFlip = false;

        if (workMesial != null)
        {
            // A downward occlusal axis (negative z) means the loaded bow must be flipped.
            if (workMesial.AxisOcclusal.z < 0.0) needFlip = true;
        }
        else
        {
            // With no segmentation, the first tooth whose segmentation axis is finite decides the
            // flip. If no tooth qualifies, the bow is not flipped.
            foreach (var t in registerTeeth)
            {
                if (!t.AxisOcclusalForSegmentation.isNaN && !t.AxisOcclusalForSegmentation.isInfinity)
                {
                    var ot = t.AxisOcclusalForSegmentation;
                    needFlip = ot.z < 0.0 ? true : false;
                    break;
                }
            }
        }

        // Load, flip, then register: the flip has to happen before registration so the neighbours
        // are fitted to a bow that is already the right way up.
        LoadBow(registerTeeth);

        if (needFlip) { FlipBow(registerTeeth); }

        RegisterBowWithNeighbors(registerTeeth);

        foreach (var t in registerTeeth)
        {
            var currentLibTp = GetPartToModify(t);
            if (currentLibTp != null)
            {
                // Bakes the registration into the mesh before the directions are stored, so the
                // stored axes match the baked geometry.
                currentLibTp.ApplyTransformationToMesh();
                currentLibTp.SetMeshData_Direction("OcclusalDirection", t.AxisOcclusal, true, true);
                currentLibTp.SetMeshData_Direction("MesialDirection", t.AxisMesial, true, true);
            }
        }
    }

    public ToothPart LoadAndPlaceSecondConsecutiveLibraryTooth(List<Tooth> teethForRegistration)
    {
        // The teeth are sorted along the jaw in place, so the caller's list is reordered.
        ToothSorter.SortTeethAlongJaw(teethForRegistration);

        // hack: registerwithneihborscallsloadtoothwitherrorhandling is called above internally
        this.forceBowLibraryLoading = true;
        // Clearing both cached bows, together with forceBowLibraryLoading, makes the next load
        // read the bow library again.
        this.m_UpperToothBow = null;
        this.m_LowerToothBow = null;

        LoadTeethWithErrorHandling(teethForRegistration);
        LoadAndPlaceLibraryTeeth(teethForRegistration);

        var mat = Matrix4.Identity;
        // An identity matrix is passed, so the pontics are updated against the placement just
        // registered.
        UpdatePontics(mat, true);

        GC.KeepAlive(this); return GetLibraryModel(this._secondNeighbor);
    }

    public bool CheckSwapNeededBeforeManualSegmentation(Vec3 clickPoint, bool mesialElseDistal)
    {
        // With both sides segmented, a swap is needed when the click lies closer to the opposite
        // side's segmentation than to its own.
        if (BothToothSegmented)
        {
            var ownSegmented = mesialElseDistal ? MesialSegmented : DistalSegmented;
            var otherSegmented = mesialElseDistal ? DistalSegmented : MesialSegmented;

            var distanceCurrent = ownSegmented.distanceTo(clickPoint);
            var distanceOther = otherSegmented.distanceTo(clickPoint);
            GC.KeepAlive(this); return distanceOther < distanceCurrent;
        }
        else if (OneToothSegmented)
        {
            // If the requested side is already segmented, no swap is needed.
            if ((mesialElseDistal && MesialSegmented != null) || (!mesialElseDistal && DistalSegmented != null)) return false;

            ToothPart alreadySegmentedTooth;
            if (MesialSegmented != null) alreadySegmentedTooth = MesialSegmented;
            else alreadySegmentedTooth = DistalSegmented;

            var distanceToAlreadySegmented = alreadySegmentedTooth.distanceTo(clickPoint);
            // Otherwise a swap is needed when the click lands within 1.0 of the segmentation that
            // already exists. For example, a mesial click 0.4 away from the only, distal,
            // segmentation returns true.
            GC.KeepAlive(this); return distanceToAlreadySegmented < 1.0;
        }

        return false;
    }

    public void RemoveSecondNeighborSegmentedTooth()
    {
        if (this.SecondSegmented != null)
        {
            this.SecondSegmented?.Dispose();
            this.SecondSegmented = null;
        }
    }

    public void LoadLibrary(string libName)
    {
        // The debug canvas is created once and kept out of the viewer.
        if (this.debug_canvas == null)
        {
            this.debug_canvas = new CanvasObject(GetScene());
            this.debug_canvas.IsAddedToViewer = false;
        }
        try
        {
            this.forceBowLibraryLoading = true;
            this.m_UpperToothBow = null;
            this.m_LowerToothBow = null;
            SetOverrideFilename(libName);
            // With at least one segmented neighbour, the library models are placed against those
            // neighbours. With none, only the current tooth and its pontics are finalised.
            if (OneToothSegmented)
            {

                InitialPlacementOfLibraryModels();
            }
            else
            {
                FinalizeActionForCurrentToothAndPontics();
            }
            var mat = Matrix4.Identity;
            UpdatePontics(mat, true);
        }
        finally
        {
            // This block runs even when loading throws. It resets the override to the default
            // filename for the current tooth, clears the forced bow loading and takes the
            // neighbour library models out of the viewer.
            var toothNumber = CurrentTooth.ToothNumber;
            var fileName = LoadToothmodelProcessor.GetDefaultModelFilename(CurrentTooth, toothNumber, libName);
            SetOverrideFilename(fileName);
            this.forceBowLibraryLoading = false;
            if (MesialLibTP != null) MesialLibTP.IsAddedToViewer = false;
            if (DistalLibTP != null) DistalLibTP.IsAddedToViewer = false;
        }

    }

    public Tuple<ToothPart, Vec3> EstimateClickPosition(bool mesialElseDistal)
    {
        bool needsInversion = false;
        // Convenience overload: both extra flags are false, and the inversion result is discarded.
        return EstimateClickPosition(mesialElseDistal, false, false, ref needsInversion);
    }

    /// <functionality tag="MesialAxisEstimation"/>
    public void FlipEstimatedMesialAxis()
    {
        // Negates the axis and counts the flip; for example, (1,0,0) with count 0 becomes (-1,0,0)
        // with count 1. A NaN axis stays NaN.
        this.EstimatedMesialAxisFromAlignment = -this.EstimatedMesialAxisFromAlignment;
        this.EstimatedMesialAxisFromAlignmentInversionCount++;
    }

    public string NeighborClickpointMetaDataKey(bool mesialElseDistal)
    {
        // The key is per tooth and per side; mesial for tooth 36 gives
        // "SingleToothModelClickPointMesial36".
        GC.KeepAlive(this); return ((mesialElseDistal ? "SingleToothModelClickPointMesial" : "SingleToothModelClickPointDistal") + CurrentTooth.ToothNumber);
    }

    public string NeighborClickpointAutomaticMetaDataKey(bool mesialElseDistal)
    {
        GC.KeepAlive(this); return ((mesialElseDistal ? "SingleToothModelMesialClickWasAutomatic" : "SingleToothModelDistalClickWasAutomatic") + CurrentTooth.ToothNumber);
    }

    public void SetSegmentedRenderMaterial(ToothPart segmentedPart, bool mesialElseDistal)
    {
        // A null part is ignored.
        if (segmentedPart != null)
        {
            // Clears the TruSmile state, vertex colouring, the lighting override and texture slot
            // 0 so the flat mesial or distal colour shows unmixed.
            segmentedPart.ClearTruSmile();
            segmentedPart.UseVertexColoring = false;
            segmentedPart.HasVertexColoringLike2DTexture = false;
            segmentedPart.LightingOverrideLightColorSettingsMaterialEnabled = false;

            var renderMaterial = DentalData.Config.ColorParams.GetRenderMaterialForColor(mesialElseDistal ? DentalData.Config.ColorParams.GetColor("LoadSingleToothmodelProcessorNew.MesialColor") : DentalData.Config.ColorParams.GetColor("LoadSingleToothmodelProcessorNew.DistalColor"));
            segmentedPart.RenderMaterial = renderMaterial;
            segmentedPart.RemoveTexture(0);
            segmentedPart.RefreshColors();
            segmentedPart.IsAddedToViewer = true;
        }
    }

    public void SwapNeighborClickState()
    {
        // Swaps the points, their automatic flags and the jaw scan references together, so each
        // side stays consistent. The segmented parts themselves are not swapped here.
        var mesialPoint = MesialClickPoint;
        var distalPoint = DistalClickPoint;
        MesialClickPoint = distalPoint;
        DistalClickPoint = mesialPoint;

        var mesialAutomatic = MesialClickWasAutomatic;
        var distalAutomatic = DistalClickWasAutomatic;
        MesialClickWasAutomatic = distalAutomatic;
        DistalClickWasAutomatic = mesialAutomatic;

        swapJawScanParts();
    }

    public void swapJawScanParts()
    {
        var temp = jawScanOfMesialSegmented;
        jawScanOfMesialSegmented = jawScanOfDistalSegmented;
        jawScanOfDistalSegmented = temp;
    }
    public void setEstimatedMesialAxisFromAlignment(Vec3 estimatedMesialAxis)
    {
        this.EstimatedMesialAxisFromAlignment = estimatedMesialAxis;
    }

    public void InitBackupForTPs()
    {
        // Reads CurrentLibTP once before the parts already registered with UndoRedo are added
        // again.
        _ = CurrentLibTP;

        foreach (ViewerObject p in UndoRedo.Parts)
        {
            UndoRedo.AddPart(p, true, true);
        }

        var backupOfCurrentLibTp = CurrentLibTP;
        UndoRedo.AddPart(backupOfCurrentLibTp, true, true);
        // The segmented neighbour parts are registered as they are; either one may be null if that
        // side was never segmented.
        UndoRedo.AddPart(segmentedMesialTp, true, true);
        UndoRedo.AddPart(segmentedDistalTp, true, true);
    }

    public void TiltMesialAxisEstimator(Matrix4 tiltProjMat)
    {
        // The estimator is initialised in PrepareAction, so this must run after it.
        var (assertCond, msg) = (this.estimator.IsInitialized, "estimator should be initialized when calling ReInitMesialAxisEstimator");
        Trace.Assert(assertCond, msg);
        this.estimator.ApplyTiltProject(tiltProjMat);
    }


    public Models.Interface.IAutoArticulatorProcessor? UsedAutoArticulatorProcessor
    {
        get { return this.m_UsedAutoArticulatorProcessor; }
        set { this.m_UsedAutoArticulatorProcessor = value; }
    }

    public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming? OnTheFlyInstantMorphingHelper
    {
        get { return this.m_OnTheFlyInstantMorphingHelper; }
        set { this.m_OnTheFlyInstantMorphingHelper = value; }
    }


    public void UpdatePontics()
    {
        var mat = Matrix4.Identity;
        if (CurrentLibTP is not null)
        {
            // Combines the stored "LoadSingleToothTransformation" matrix, or identity when it is
            // missing, with the library model's MatrixToWorld. Without a library model, the
            // pontics are updated with identity.
            mat = CurrentLibTP.GetMeshData_Matrix4("LoadSingleToothTransformation") ?? Matrix4.Identity;
            var mat_ = CurrentLibTP.MatrixToWorld;
            mat = mat * mat_;
        }
        UpdatePontics(mat, true);
    }
    #region force init on teeth complying with biogeneric, disconnected from auto anatomy ecec657a41df7734ac11ceb37244172909776dfe
    private void FinalizeActionForCurrentToothAndPontics()
    {
        var jaw = ToothSorter.FindBridge(this.CurrentTooth);
        // Walks backwards so removing an entry does not skip the one after it. For the bridge [24,
        // 25 pontic, 26] with current tooth 24, this leaves [24, 25].
        for (var i = jaw.Count - 1; i >= 0; i--)
        {
            var t = jaw[i];
            if (!IsPontic(t, false) && t != this.CurrentTooth)
            {
                jaw.Remove(t);
            }
        }
        FinalizeActionForJaw(jaw);
    }

    private void InitialPlacementOfLibraryModels()
    {
        using JawMovementLock jawMovementLock = new();
        var jaw = ToothSorter.FindBridge(this.CurrentTooth);
        for (var i = jaw.Count - 1; i >= 0; i--)
        {
            var t = jaw[i];
            if (!IsPontic(t, false) && t != this.CurrentTooth)
            {
                jaw.Remove(t);
            }
        }
        // Each segmented neighbour is added once, so the bow includes it for registration. A null
        // distal placeholder is never added.
        if ((this.DistalSegmented != null) && (!jaw.Contains(this.DistalNeighbor)) && this.DistalNeighbor != null) jaw.Add(DistalNeighbor);
        if ((this.MesialSegmented != null) && (!jaw.Contains(this.MesialNeighbor))) jaw.Add(this.MesialNeighbor);
        // Sorting along the jaw gives the load and placement steps a consistent tooth order.
        ToothSorter.SortTeethAlongJaw(jaw);
        this.LoadTeethWithErrorHandling(jaw);
        this.LoadAndPlaceLibraryTeeth(jaw);
        // Runs last, after registration has placed the library teeth.
        this.StoreNeighborHeighDifference();
    }

    private void LoadTeethWithErrorHandling(List<Tooth> teeth)
    {
        ToothLibraryFileNotFoundException? exception = null;
        foreach (var tooth in teeth)
        {
            try
            {
                // A missing library file for one tooth does not stop the others from loading.
                this.FinalizeActionForTooth(tooth); ;
                if (this.GetLibraryModel(tooth) != null)
                {
                    // Freshly loaded library models start hidden.
                    this.GetLibraryModel(tooth).Visible = false;
                }

            }
            catch (ToothLibraryFileNotFoundException e)
            {
                // Only the first missing-file exception is kept and reported.
                exception ??= e;
            }
        }

        if (exception != null)
        {
            ErrorReporting.HandleException(exception);
        }

        // After reporting, a pending processor error is rethrown and aborts the caller.
        if (ProcessorException.Error)
        {
            throw ProcessorException;
        }

    }
    #endregion

    #region dispose
    protected override void Dispose(bool disposing)
    {
        // Owned resources are released only on an explicit dispose; the base dispose runs even if
        // releasing them throws.
        if (disposing)
        {
            try
            {
                DisposeOwnedResources();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
    #endregion

    #region help
    private Vec3 GetCenterOfSegmentation(Tooth t)
    {
        ToothPart part = null;
        // Matches the tooth against the placeholder neighbours, the current tooth and the second
        // neighbour, and uses the part that belongs to it.
        if (t == this.DistalNeighbor)
        {
            part = this.DistalSegmented;
        }
        else if (t == this.MesialNeighbor)
        {
            part = this.MesialSegmented;
        }
        else if (t == this.CurrentTooth)
        {
            part = this.PreparationTP;
        }
        else if (t == this._secondNeighbor)
        {
            part = this.SecondSegmented;
        }
        // A part of type Prepared yields NaN instead of a centre, just as a missing part does.
        if (part != null && part.PartType != ToothPartType.Prepared)
        {
            var vec = part.Location;
            GC.KeepAlive(this); return vec;
        }
        GC.KeepAlive(this); return DentalBaseDotNet.Vec3.NaN;
    }

    private Matrix4 registerSingleTooth(ToothPart segmentedTP, ToothPart libTP)
    {
        // Overload that passes false as the extra flag.
        return registerSingleTooth(segmentedTP, libTP, false);
    }

    /// <summary>
    /// Right passes false and left passes true to the shared cached lookup.
    /// </summary>
    private Vec3 GetRightContactPointWithCache(ToothPart part) { return GetContactPointWithCache(part, false); }
    private Vec3 GetLeftContactPointWithCache(ToothPart part) { return GetContactPointWithCache(part, true); }

    private void RemovePontics()
    {
        if (this.CurrentTooth != null)
        {
            foreach (var thisBridge in ToothSorter.FindBridge(this.CurrentTooth))
            {
                // Removes the library model of each pontic in the current tooth's bridge. The
                // current tooth's own model is kept even if that tooth is itself a pontic.
                if (IsPontic(thisBridge, false) && thisBridge != this.CurrentTooth)
                {
                    var libTP = GetLibraryModel(thisBridge);
                    if (libTP != null) libTP.RemovePart();
                }
            }
        }

        GC.KeepAlive(this);
    }
    #endregion
}
