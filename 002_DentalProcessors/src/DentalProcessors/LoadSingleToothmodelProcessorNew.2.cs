/*
 * Keeps per-tooth state and helper members for placing one library tooth model between its
 * segmented mesial and distal neighbors. Click points, the estimated mesial axis and counters are
 * kept in the mesh data of backupInfoPart, and most of their setters call StoreBackupInfo straight
 * after writing. Neighbor teeth come from the current tooth number: the plain neighbor properties
 * build cached Tooth objects, and the Real variants look the number up in the jaw. Library loading
 * runs from LoadLibrary through InitialPlacementOfLibraryModels or LoadPonticsOnly into
 * LoadTeethWithErrorHandling and LoadAndPlaceLibraryTeeth, then UpdatePontics. An unmanaged
 * ToothPlacement is allocated in the constructor or in PrepareAction, and Dispose runs Destructor
 * before the base disposal.
 */
using HelperOnTheFlyFreeforming;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using AlphaFS = Alphaleonis.Win32.Filesystem;


using DentalBaseDotNet;
using DentalConfig.Services.UI;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
    public unsafe partial class LoadSingleToothmodelProcessorNew : LoadToothmodelProcessor
    {
        /// <summary>
        /// Used in the shown code only to raise a trace assertion when a bridge search returns no
        /// candidate lists.
        /// </summary>
        private IUIMessagingService _uiMessager = new UIWindowsMessagingService();

        /// <summary>
        /// Groups a registration transform with the segmented neighbor part and the library part it
        /// belongs to.
        /// </summary>
        private struct NeighborRegisterInfo
        {
            public Matrix4 transform;
            public ToothPart segmented;
            public ToothPart library;
        }

        /// <summary>
        /// Unmanaged placement object. It stays null until the constructor or PrepareAction
        /// allocates it, and PrepareAction allocates a new one only while this is still null.
        /// </summary>
        private DentalConstruction.ToothPlacement* toothPlacement = null;
        private bool initialised = false;
        private int distalToothNumber;
        private Vec3 distalPos = new Vec3();
        private int mesialToothNumber;
        private Vec3 mesialPos = new Vec3();
        /// <summary>
        /// UndoAction writes this matrix back under the per-tooth auto-placement key on
        /// m_backupOfToothPlacementScanData. It is nullable, so a missing matrix can be restored as
        /// null.
        /// </summary>
        private Matrix4? m_backupOfToothPlacementMatrixInScanData = null;
        private ToothPart m_backupOfToothPlacementScanData = null;
        private float libraryMesialHeightDifference = 0f;
        private float libraryDistalHeightDifference = 0f;
        private float _maxDistForFindingOverlappingVertices = 0.02f;
        private Tooth m_currentTooth = null;
        private Tooth mesialTooth = null;
        private Tooth distalTooth = null;
        private ToothPart jawScanOfMesialSegmented = null;
        private ToothPart jawScanOfDistalSegmented = null;
        private ToothPart segmentedMesialTp = null;
        private ToothPart segmentedDistalTp = null;
        private ToothPart m_segmentedCurrentInlayTp = null;
        private ToothPart bestFitLibTooth = null;
        private ToothPart bestFitMesialSupport = null;
        private ToothPart bestFitDistalSupport = null;
        private Tooth _secondNeighbor = null;
        /// <summary>
        /// Collects the parts that Debug_ShowMeshesForRegisterWithTwoConsecutiveNeighbors makes
        /// visible: two library parts and SecondSegmented for each call.
        /// </summary>
        private List<ToothPart> _partsInDebugViz = new List<ToothPart>();
        private IntPtr meshBackup = IntPtr.Zero;
        private float libraryHeighDifferenceMesial = 0f;
        private float libraryHeighDifferenceDistal = 0f;

        /// <summary>
        /// Snapshot of ApplicableTeeth taken in FinalizeAction before the base class finalizes.
        /// </summary>
        private readonly List<Tooth> LastTeeth = new List<Tooth>();

        public ToothPart backupInfoPart;
        private int debugInt = 0; 
        
        public static float approximal_contact_intersection = 0f;
        public static int NeighborCorrectionTextureID = 2;
        private CanvasObject debug_canvas = null;

        private UndoRedoControlInformation _undoRedo;

        /// <summary>
        /// Looks the marker up on CurrentTooth on every access, so it returns null while the tooth
        /// has no MinThicknessMarker part and needs CurrentTooth to be non-null.
        /// </summary>
        private ToothPart MinThicknessMarker
        {
            get
            {
                ToothPart toothPartByType = this.CurrentTooth.GetPartByType(ToothPartType.MinThicknessMarker);
                GC.KeepAlive((Object)this);

                return toothPartByType;
            }
        }

        /// <summary>
        /// True exactly when the marker lookup returns a part. Each access repeats the lookup.
        /// </summary>
        private bool MinThicknessExists
        {
            get
            {
                var flag = 0;
                if (this.MinThicknessMarker != null)
                    flag = 1;

                return (flag != 0 ? 1 : 0) != 0;
            }
        }

        public ToothPart _secondSegmented;

        /// <summary>
        /// Kept as a point in backupInfoPart mesh data. A missing entry reads as Vec3.NaN rather
        /// than a zero vector, so callers can tell "never estimated" apart from a real value. Both
        /// accessors need backupInfoPart to be set.
        /// </summary>
        private Vec3 EstimatedMesialAxisFromAlignment
        {
            get
            {
                Vec3? meshDataPoint = this.backupInfoPart.GetMeshData_Point("MesialAxisEstimate", true);
                Vec3 valueOrDefault = meshDataPoint.GetValueOrDefault();
                if (!meshDataPoint.HasValue)
                    valueOrDefault = Vec3.NaN;

                GC.KeepAlive((Object)this);
                return valueOrDefault;
            }
            // Writes the value, then calls StoreBackupInfo so the stored copy matches the mesh
            // data.
            set
            {
                this.backupInfoPart.SetMeshData_Point("MesialAxisEstimate", value, true);
                this.StoreBackupInfo();
            }
        }

        /// <summary>
        /// Counts how often the estimated axis was negated by FlipEstimatedMesialAxis.
        /// GetValueOrDefault makes a missing entry read as 0.
        /// </summary>
        private int EstimatedMesialAxisFromAlignmentInversionCount
        {
            get
            {
                int? meshDataInt = this.backupInfoPart.GetMeshData_Int("MesialAxisEstimateInversionCount");
                int valueOrDefault = meshDataInt.GetValueOrDefault();
                GC.KeepAlive((Object)this);
                return valueOrDefault;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Int("MesialAxisEstimateInversionCount", new int?(value));
                this.StoreBackupInfo();
            }
        }

        /// <summary>
        /// A missing entry reads as 0. The setter persists through StoreBackupInfo in the same way
        /// as the axis estimate.
        /// </summary>
        public int SwapCount
        {
            get
            {
                int? meshDataInt = this.backupInfoPart.GetMeshData_Int("SwapCount");
                int valueOrDefault = meshDataInt.GetValueOrDefault();
                GC.KeepAlive((Object)this);
                return valueOrDefault;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Int("SwapCount", new int?(value));
                this.StoreBackupInfo();
            }
        }

        /// <summary>
        /// Builds a new list on each access in a fixed order: mesial and distal segmented parts
        /// (added even when null), the current library part and the min-thickness marker only when
        /// present, then backupInfoPart last. InitBackupForTPs registers these entries with
        /// UndoRedo.
        /// </summary>
        public List<ToothPart> PartsForBackupSync
        {
            get
            {
                var toothPartList = new List<ToothPart>();
                toothPartList.Add(this.segmentedMesialTp);
                toothPartList.Add(this.segmentedDistalTp);
                if (this.CurrentLibTP != null)
                    toothPartList.Add(this.CurrentLibTP);
                if (this.MinThicknessExists)
                    toothPartList.Add(this.MinThicknessMarker);
                toothPartList.Add(this.backupInfoPart);

                GC.KeepAlive((Object)this);
                return toothPartList;
            }
        }

        /// <summary>
        /// Returns Vec3.NaN when no mesial click has been stored yet. The setter persists through
        /// StoreBackupInfo.
        /// </summary>
        public Vec3 MesialClickPoint
        {
            get
            {
                Vec3? meshDataPoint = this.backupInfoPart.GetMeshData_Point("MesialClickPoint", true);
                Vec3 valueOrDefault = meshDataPoint.GetValueOrDefault();
                if (!meshDataPoint.HasValue)
                    valueOrDefault = Vec3.NaN;

                GC.KeepAlive((Object)this);
                return valueOrDefault;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Point("MesialClickPoint", value, true);
                this.StoreBackupInfo();
            }
        }

        /// <summary>
        /// Mirror of MesialClickPoint under the distal key. It reads as Vec3.NaN while unset.
        /// </summary>
        public Vec3 DistalClickPoint
        {
            get
            {
                Vec3? meshDataPoint = this.backupInfoPart.GetMeshData_Point("DistalClickPoint", true);
                Vec3 valueOrDefault = meshDataPoint.GetValueOrDefault();
                if (!meshDataPoint.HasValue)
                    valueOrDefault = Vec3.NaN;

                GC.KeepAlive((Object)this);
                return valueOrDefault;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Point("DistalClickPoint", value, true);
                this.StoreBackupInfo();
            }
        }

        /// <summary>
        /// Stored as int 1 or 0, so a missing entry reads as false. Unlike the click point setters,
        /// this setter writes mesh data without calling StoreBackupInfo.
        /// </summary>
        public bool MesialClickWasAutomatic
        {
            get
            {
                bool flag;
                int? meshDataInt = this.backupInfoPart.GetMeshData_Int("MesialClickWasAuto");
                var num = meshDataInt.GetValueOrDefault() == 0 ? 0 : 1;
                flag = num != 0;

                GC.KeepAlive((Object)this);
                return flag;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Int("MesialClickWasAuto", new int?(value ? 1 : 0));
                GC.KeepAlive((Object)this);
            }
        }

        /// <summary>
        /// Same 1/0 encoding as the mesial flag. A missing entry reads as false, and the setter
        /// does not call StoreBackupInfo.
        /// </summary>
        public bool DistalClickWasAutomatic
        {
            get
            {
                bool flag;
                int? meshDataInt = this.backupInfoPart.GetMeshData_Int("DistalClickWasAuto");
                var num = meshDataInt.GetValueOrDefault() == 0 ? 0 : 1;
                flag = num != 0;

                GC.KeepAlive((Object)this);
                return flag;
            }
            set
            {
                this.backupInfoPart.SetMeshData_Int("DistalClickWasAuto", new int?(value ? 1 : 0));
                GC.KeepAlive((Object)this);
            }
        }

        /// <summary>
        /// Picks the mesial or distal flag by the boolean. U1 marshals it as a one-byte value for
        /// native callers.
        /// </summary>
        public bool ClickWasAutomatic([MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            return mesialElseDistal ? this.MesialClickWasAutomatic : this.DistalClickWasAutomatic;
        }

        /// <summary>
        /// Writes the point before the flag. The point setter calls StoreBackupInfo, and the flag
        /// written after it goes only to mesh data.
        /// </summary>
        public void SetClickPoint(Vec3 clickPoint, [MarshalAs(UnmanagedType.U1)] bool mesialElseDistal, [MarshalAs(UnmanagedType.U1)] bool wasAutomatic)
        {
            if (mesialElseDistal)
            {
                this.MesialClickPoint = clickPoint;
                this.MesialClickWasAutomatic = wasAutomatic;
            }
            else
            {
                this.DistalClickPoint = clickPoint;
                this.DistalClickWasAutomatic = wasAutomatic;
            }
        }

        /// <summary>
        /// Resolves in three steps: the mesial segmented scan, else the distal one, else the first
        /// jaw part whose type is segmentable and whose IsUpper matches the current tooth. A null
        /// IsUpper compares as false on both sides. For example, with only jawScanOfDistalSegmented
        /// set, that distal scan is returned. It returns null when nothing matches.
        /// </summary>
        public ToothPart MesialJawScan
        {
            get
            {
                ToothPart toothPart1;
                ToothPart toothPart2 = this.jawScanOfMesialSegmented;
                if ((Object)toothPart2 != null)
                    toothPart1 = toothPart2;
                else
                    toothPart1 = this.jawScanOfDistalSegmented;
                if ((Object)toothPart1 == null)
                {
                    foreach (var allPart in this.GetJaw().AllParts)
                    {
                        if (this.PartsPossibleForSegmentation.Contains(allPart.PartType))
                        {
                            var nullable = allPart.IsUpper;
                            var isUpper = this.CurrentTooth.IsUpper;
                            if (nullable.GetValueOrDefault() == isUpper.GetValueOrDefault())
                            {
                                GC.KeepAlive((Object)this);
                                return allPart;
                            }
                        }
                    }
                }

                return toothPart1;
            }
        }

        /// <summary>
        /// Same fallback chain as MesialJawScan with the order reversed: the distal scan first,
        /// then the mesial one, then the first matching jaw scan.
        /// </summary>
        public ToothPart DistalJawScan
        {
            get
            {
                ToothPart toothPart1;
                ToothPart toothPart2 = this.jawScanOfDistalSegmented;
                if ((Object)toothPart2 != null)
                    toothPart1 = toothPart2;
                else
                    toothPart1 = this.jawScanOfMesialSegmented;
                if ((Object)toothPart1 == null)
                {
                    foreach (var allPart in this.GetJaw().AllParts)
                    {
                        if (this.PartsPossibleForSegmentation.Contains(allPart.PartType))
                        {
                            var nullable = allPart.IsUpper;
                            var isUpper = this.CurrentTooth.IsUpper;
                            if (nullable.GetValueOrDefault() == isUpper.GetValueOrDefault())
                            {
                                GC.KeepAlive((Object)this);
                                return allPart;
                            }
                        }
                    }
                }

                return toothPart1;
            }
        }

        /// <summary>
        /// The setter is private. RemoveSecondNeighborSegmentedTooth clears it after disposing the
        /// part.
        /// </summary>
        public ToothPart SecondSegmented
        {
            get => this._secondSegmented;
            private set => this._secondSegmented = value;
        }

        /// <summary>
        /// True only when both neighbor segmentations exist.
        /// </summary>
        public bool BothToothSegmented
        {
            get
            {
                var flag = 0;
                if (this.DistalSegmented != null && this.MesialSegmented != null)
                    flag = 1;

                return (flag != 0 ? 1 : 0) != 0;
            }
        }

        /// <summary>
        /// True when at least one neighbor segmentation exists.
        /// </summary>
        public bool OneToothSegmented
        {
            get
            {
                var flag = 0;
                if (this.DistalSegmented != null || this.MesialSegmented != null)
                    flag = 1;

                return (flag != 0 ? 1 : 0) != 0;
            }
        }

        /// <summary>
        /// Exclusive-or written as an inequality of 0/1 values. It is true when exactly one
        /// neighbor is segmented.
        /// </summary>
        public bool OnlyOneToothSegmented => (this.DistalSegmented != null ? 1 : 0) != (this.MesialSegmented != null ? 1 : 0);

        /// <summary>
        /// Builds a new collection on every access, holding the two neighbor scan types and the two
        /// raw full-jaw scan types.
        /// </summary>
        public ToothPartTypeCollection PartsPossibleForSegmentation => new ToothPartTypeCollection(ToothPartType.Scan_DistalTooth, ToothPartType.Scan_MesialTooth, ToothPartType.Scan_RawNonSegmentedFullJaw, ToothPartType.Scan_RawNonSegmentedArticulating);

        /// <summary>
        /// Takes the first applicable tooth on first use and caches it. Later changes to
        /// ApplicableTeeth do not replace the cached tooth, and it stays null while no tooth is
        /// applicable.
        /// </summary>
        public Tooth CurrentTooth
        {
            get
            {
                if (this.m_currentTooth == null && this.ApplicableTeeth.Count > 0)
                    this.m_currentTooth = this.ApplicableTeeth[0];
                GC.KeepAlive((Object)this);
                return this.m_currentTooth;
            }
        }

        /// <summary>
        /// Builds a new Tooth with the next number (for example 24 gives 25) instead of taking the
        /// jaw's tooth, with UpperLoad reconstruction and the current jaw. An invalid number
        /// returns null without caching, so the check runs again on the next access.
        /// </summary>
        public Tooth DistalNeighbor
        {
            get
            {
                if (this.distalTooth == null)
                {
                    var num = this.CurrentTooth.ToothNumber + 1;
                    if (ToothSorter.INVALID_TOOTH_NUMBER(num))
                    {
                        GC.KeepAlive((Object)this);
                        return null;
                    }

                    this.distalTooth = new Tooth(num)
                    {
                        ReconstructionType = ReconstructionType.UpperLoad,
                        Jaw = this.GetJaw()
                    };
                }

                GC.KeepAlive((Object)this);
                return this.distalTooth;
            }
        }

        /// <summary>
        /// Subtracts one from the tooth number. When the current tooth is first in its quadrant, it
        /// crosses to the opposed quadrant's first tooth: with PositionInQuadrant 1 and
        /// OpposedQuadrant 1, the number becomes 11. The result is cached as a newly built Tooth,
        /// and an invalid number returns null without caching.
        /// </summary>
        public Tooth MesialNeighbor
        {
            get
            {
                if (this.mesialTooth == null)
                {
                    var num = this.CurrentTooth.ToothNumber - 1;
                    if (this.CurrentTooth.PositionInQuadrant - 1 == 0)
                        num = this.CurrentTooth.OpposedQuadrant * 10 + 1;
                    if (ToothSorter.INVALID_TOOTH_NUMBER(num))
                    {
                        GC.KeepAlive((Object)this);
                        return null;
                    }

                    this.mesialTooth = new Tooth(num)
                    {
                        ReconstructionType = ReconstructionType.UpperLoad,
                        Jaw = this.GetJaw()
                    };
                }

                GC.KeepAlive((Object)this);
                return this.mesialTooth;
            }
        }

        /// <summary>
        /// Unlike DistalNeighbor, this returns the jaw's own tooth for the next number and caches
        /// nothing, so each access repeats the lookup.
        /// </summary>
        public Tooth RealDistalNeighbor
        {
            get
            {
                var num = this.CurrentTooth.ToothNumber + 1;
                if (!ToothSorter.VALID_TOOTH_NUMBER(num))
                {
                    GC.KeepAlive((Object)this);
                    return null;
                }

                var tooth = this.GetJaw()[num];
                GC.KeepAlive((Object)this);
                return tooth;
            }
        }

        /// <summary>
        /// Uses the same number rule as MesialNeighbor, including the cross to the opposed
        /// quadrant, but returns the tooth held by the jaw.
        /// </summary>
        public Tooth RealMesialNeighbor
        {
            get
            {
                var num = this.CurrentTooth.ToothNumber - 1;
                if (this.CurrentTooth.PositionInQuadrant - 1 == 0)
                    num = this.CurrentTooth.OpposedQuadrant * 10 + 1;
                if (!ToothSorter.VALID_TOOTH_NUMBER(num))
                {
                    GC.KeepAlive((Object)this);
                    return null;
                }

                var tooth = this.GetJaw()[num];
                GC.KeepAlive((Object)this);
                return tooth;
            }
        }

        /// <summary>
        /// Library model for the cached mesial Tooth object built by MesialNeighbor.
        /// </summary>
        public ToothPart MesialLibTP => this.GetLibraryModel(this.MesialNeighbor);

        /// <summary>
        /// Returns null when the distal number is invalid and no neighbor can be built.
        /// </summary>
        public ToothPart DistalLibTP => this.DistalNeighbor != null ? this.GetLibraryModel(this.DistalNeighbor) : (ToothPart)null;

        public ToothPart CurrentLibTP => this.GetLibraryModel(this.CurrentTooth);

        /// <summary>
        /// Prefers the facial inlay part and falls back to the lingual one. The result is null when
        /// the current tooth has neither.
        /// </summary>
        public ToothPart CurrentInlayTP
        {
            get
            {
                ToothPart toothPart;
                if (this.CurrentTooth[ToothPartType.Prosthetic_Inlay_Facial] != null)
                    toothPart = this.CurrentTooth[ToothPartType.Prosthetic_Inlay_Facial];
                else
                    toothPart = this.CurrentTooth[ToothPartType.Prosthetic_Inlay_Lingual];
                GC.KeepAlive((Object)this);
                return toothPart;
            }
        }

        /// <summary>
        /// MesialNeighbor is a separately built Tooth, so the jaw is indexed by its number to reach
        /// the real tooth's inlay parts. It returns null when the jaw holds no tooth with that
        /// number.
        /// </summary>
        public ToothPart MesialInlayTP
        {
            get
            {
                var jaw = this.GetJaw();
                var num = this.MesialNeighbor.ToothNumber;
                var tooth2 = jaw[num];
                if (tooth2 == null)
                {
                    GC.KeepAlive((Object)this);
                    return null;
                }

                ToothPart toothPart;
                if (tooth2[ToothPartType.Prosthetic_Inlay_Facial] != null)
                    toothPart = tooth2[ToothPartType.Prosthetic_Inlay_Facial];
                else
                    toothPart = tooth2[ToothPartType.Prosthetic_Inlay_Lingual];
                GC.KeepAlive((Object)this);
                return toothPart;
            }
        }

        /// <summary>
        /// Returns null early when no distal number is valid, then looks the number up in the jaw
        /// as MesialInlayTP does.
        /// </summary>
        public ToothPart DistalInlayTP
        {
            get
            {
                if (this.DistalNeighbor == null)
                    return null;

                var jaw = this.GetJaw();
                var num = this.DistalNeighbor.ToothNumber;
                var tooth2 = jaw[num];
                if (tooth2 == null)
                {
                    GC.KeepAlive((Object)this);
                    return null;
                }

                ToothPart toothPart;
                if (tooth2[ToothPartType.Prosthetic_Inlay_Facial] != null)
                    toothPart = tooth2[ToothPartType.Prosthetic_Inlay_Facial];
                else
                    toothPart = tooth2[ToothPartType.Prosthetic_Inlay_Lingual];
                GC.KeepAlive((Object)this);
                return toothPart;
            }
        }

        /// <summary>
        /// Returns the first part that exists, in this priority: crown, facial inlay, the three
        /// partial crown or veneer types, the finish line scan, then whatever GetPartForInput gives
        /// for the current tooth.
        /// </summary>
        public ToothPart PreparationTP
        {
            get
            {
                return this.CurrentTooth[ToothPartType.Prosthetic_Crown] ?? this.CurrentTooth[ToothPartType.Prosthetic_Inlay_Facial] ?? this.CurrentTooth[ToothPartType.Prosthetic_Partial_Crown_Facial] ?? this.CurrentTooth[ToothPartType.Prosthetic_Partial_Crown_Full] ?? this.CurrentTooth[ToothPartType.Prosthetic_Partial_Crown_Lingual] ?? this.CurrentTooth[ToothPartType.Prosthetic_LaminateVeneer] ?? this.CurrentTooth[ToothPartType.Scan_Prep_FinishLine] ?? this.GetPartForInput(this.CurrentTooth);
            }
        }

        /// <summary>
        /// Created on first access. The current library part is added only at that moment, so a
        /// library part loaded later has to be registered separately, for example through
        /// InitBackupForTPs.
        /// </summary>
        public UndoRedoControlInformation UndoRedo
        {
            get
            {
                if (this._undoRedo == null)
                {
                    this._undoRedo = new UndoRedoControlInformation();
                    if (this.CurrentLibTP != null)
                        this._undoRedo.AddPart((ViewerObject)this.CurrentLibTP, true);
                }

                GC.KeepAlive((Object)this);
                return this._undoRedo;
            }
        }

        /// <summary>
        /// Sets processor flags, then allocates the unmanaged ToothPlacement. If the native
        /// constructor throws, the raw allocation is released with the same size value before
        /// rethrowing. Any failure in the constructor disposes the base object before the exception
        /// propagates.
        /// </summary>
        public LoadSingleToothmodelProcessorNew()
        {
            try
            {
                this.ControlTypeName = (string)null;
                this.MultithreadAction = false;
                this.ControlTypeName = "DentalProcessorControls.LoadSingleToothmodelProcessorNewControl";
                this.m_ForbiddenWithReconstructions = true;
                this.JawMovementAllowed = false;
                this.m_ShowWarningOnLoadExisting = false;
                this.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = new bool?(true);
                var obj = (DentalConstruction.ToothPlacement*)Module1.@new(408UL);
                try
                {
                    this.toothPlacement = obj != null ? Module1.ConstructToothPlacement(obj) : null;
                }
                catch
                {
                    Module1.delete((void*)obj, 408UL);
                    throw;
                }
                // Lets the user interact with viewer objects while the action runs, with no busy
                // control and no render copies of modified parts.
                this.AsyncSettings.RenderCopiesForModifiedParts = false;
                this.AsyncSettings.ShowBusyControlWhileRunning = false;
                this.AsyncSettings.EnableViewerObjectInteraction = true;
                GC.KeepAlive((Object)this);
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        // Called from Dispose, so we can't use Dispose explicitly rather introduce another method 
        private void Destructor()       
        {
            // Cleanup runs first. The auto articulator processor is disposed next and the property
            // cleared, so a repeated call finds null and skips it.
            this.Cleanup();
            if (this.UsedAutoArticulatorProcessor != null)
            {
                AutoArticulatorProcessor articulatorProcessor = this.UsedAutoArticulatorProcessor;
                if (articulatorProcessor != null)
                    ((IDisposable)articulatorProcessor).Dispose();
                this.UsedAutoArticulatorProcessor = (AutoArticulatorProcessor)null;
            }
        }


        /// <summary>
        /// Blocks auto-accept when a current library part exists but is hidden. The check does not
        /// use the iterated tooth, so any applicable tooth leads to the same result. With no
        /// applicable teeth, the base result is returned.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            foreach (var applicableTeeth in this.ApplicableTeeth)
            {
                if (this.CurrentLibTP != null && !this.CurrentLibTP.Visible)
                {
                    GC.KeepAlive((Object)this);
                    return new bool?(false);
                }
            }

            return base.GetAutoAcceptOnWizardClose();
        }

        /// <summary>
        /// Starts from the preparation types and adds the lingual partial crown, veneer, facial
        /// partial crown and finish line scan, which PreparationTP also checks.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var toothPartTypeCollection = ToothPartTypeCollection.Preparations;
            toothPartTypeCollection.Add(ToothPartType.Prosthetic_Partial_Crown_Lingual);
            toothPartTypeCollection.Add(ToothPartType.Prosthetic_LaminateVeneer);
            toothPartTypeCollection.Add(ToothPartType.Prosthetic_Partial_Crown_Facial);
            toothPartTypeCollection.Add(ToothPartType.Scan_Prep_FinishLine);
            GC.KeepAlive((Object)this);
            return toothPartTypeCollection;
        }

        /// <summary>
        /// When both on-the-fly helper settings are enabled, every part type not modified directly
        /// counts as modified indirectly. Otherwise the base set is extended with the two neighbor
        /// scans and the min-thickness marker.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            if (DentalData.Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperToolsActive && DentalData.Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperAllowDynamicOcclusion)
            {
                var all = ToothPartTypeCollection.All;
                var modifiedParts = this.GetModifiedParts();
                var toothPartTypeCollection = all.Minus((IEnumerable<ToothPartType>)modifiedParts);
                GC.KeepAlive((Object)this);
                return toothPartTypeCollection;
            }

            var modifiedPartsIndirectly = base.GetModifiedPartsIndirectly();
            modifiedPartsIndirectly.Add(ToothPartType.Scan_DistalTooth);
            modifiedPartsIndirectly.Add(ToothPartType.Scan_MesialTooth);
            modifiedPartsIndirectly.Add(ToothPartType.MinThicknessMarker);
            GC.KeepAlive((Object)this);
            return modifiedPartsIndirectly;
        }

        /// <summary>
        /// Reports the total occlusal tooth distance as the only construction parameter this
        /// processor changes.
        /// </summary>
        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new DentalData.ConstructionParamCollection(DentalData.ConstructionParam.ParamTotalOcclusalToothDistance);
        }

        /// <summary>
        /// Records which teeth were applicable before the base class finalizes them.
        /// </summary>
        public override void FinalizeAction()
        {
            this.LastTeeth.Clear();
            this.LastTeeth.AddRange((IEnumerable<Tooth>)this.ApplicableTeeth);
            base.FinalizeAction();
        }

        /// <summary>
        /// The order matters. Base preparation runs first, then the segmentation holder parts are
        /// created, then the ToothPlacement is allocated if it is still missing. The estimator is
        /// initialized with the jaw only once, and later calls return early.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            this.CreatePartsToHoldSegmentations();
            if (this.toothPlacement == null)
            {
                var obj = (DentalConstruction.ToothPlacement*)Module1.@new(408UL);
                try
                {
                    this.toothPlacement = obj != null ? Module1.ConstructToothPlacement(obj) : null;
                }
                catch
                {
                    Module1.delete((void*)obj, 408UL);
                    throw;
                }
            }
            if (this.estimator.IsInitialized)
                return;
            this.estimator.init(this.GetJaw());
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// Removes pontics from the base forbidden set, so existing bridge pontics do not stop this
        /// processor.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var forbiddenParts = base.GetForbiddenParts();
            var pontics = ToothPartTypeCollection.Pontics;
            var toothPartTypeCollection = forbiddenParts.Minus((IEnumerable<ToothPartType>)pontics);
            GC.KeepAlive((Object)this);
            return toothPartTypeCollection;
        }

        /// <summary>
        /// Restores the saved auto-placement matrix under the key built from the current tooth
        /// number, undoes the auto articulator, and removes pontic library models before the base
        /// undo runs.
        /// </summary>
        public override void UndoAction()
        {
            if (this.m_backupOfToothPlacementScanData != null && this.CurrentTooth != null)
                this.m_backupOfToothPlacementScanData.SetMeshData_Matrix4("LoadSingleToothAutoPlacementScanMatrixOfTooth_" + (object)this.CurrentTooth.ToothNumber, this.m_backupOfToothPlacementMatrixInScanData);
            if (this.UsedAutoArticulatorProcessor != null)
                this.UsedAutoArticulatorProcessor.UndoAction();
            this.RemovePontics();
            base.UndoAction();
        }

        /// <summary>
        /// The base backup for the applicable teeth runs first. Temporary processors stop there.
        /// Otherwise, under a lock on this instance, each other tooth of the current tooth's bridge
        /// gets its own backup, while null entries and teeth already covered by the base call are
        /// skipped.
        /// </summary>
        public override void UndoActionStoreBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExistingBackup)
        {
            base.UndoActionStoreBackup(overWriteExistingBackup);
            if (this.IsTemporaryProcessorSoDontStoreBackupsAtAll)
                return;
            Monitor.Enter((object)this);
            try
            {
                foreach (var tooth in ToothSorter.FindBridge(this.CurrentTooth))
                {
                    if (!this.ApplicableTeeth.Contains(tooth) && tooth != null)
                        base.UndoActionStoreBackup(tooth, overWriteExistingBackup);
                }
            }
            finally
            {
                Monitor.Exit((object)this);
            }
        }

        /// <summary>
        /// Looks at every candidate bridge with more than one tooth and counts its non-pontic
        /// teeth. For example, a three-tooth list with one pontic has two, so the method returns
        /// false. A two-tooth list with one pontic has one, so the search continues. An empty
        /// result raises an assertion and returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNotPartOfMultiToothBridgeIgnoringFreeHangingPontics(
          Tooth tooth)
        {
            int num;
            var teethList = new List<Tooth>();
            teethList.Add(tooth);
            var lists = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teethList, false, DentalData.ReconstructionTypeCollection.TeethWithoutReconstruction);
            if (lists.Count == 0)
            {
                this._uiMessager.TraceAssert("how can a tooth not be in any bridge? Just the tooth itself should be a bridge");
                GC.KeepAlive((Object)this);
                return false;
            }

            foreach (var list in lists)
            {
                if (list.Count > 1)
                {
                    num = 0;
                    foreach (var tooth1 in list)
                    {
                        if (LoadToothmodelProcessor.IsPontic(tooth1, false))
                            ++num;
                    }

                    if (list.Count - num > 1)
                    {
                        GC.KeepAlive((Object)this);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds both library parts to the viewer under one debug visibility group and gives
        /// SecondSegmented a gold material. All three are recorded in _partsInDebugViz.
        /// SecondSegmented must be non-null here.
        /// </summary>
        public void Debug_ShowMeshesForRegisterWithTwoConsecutiveNeighbors(
          ToothPart libraryPartFirst,
          ToothPart libraryPartSecond)
        {
            libraryPartFirst.IsAddedToViewer = true;
            libraryPartFirst.Visible = true;
            libraryPartFirst.NameShort = "library tooth first";
            libraryPartFirst.VisibilityGroupName = "[DEBUG] library model for registration with two consecutive neighbors";
            libraryPartSecond.IsAddedToViewer = true;
            libraryPartSecond.Visible = true;
            libraryPartSecond.NameShort = "library tooth second";
            libraryPartSecond.VisibilityGroupName = "[DEBUG] library model for registration with two consecutive neighbors";
            var renderMaterial = new RenderMaterial()
            {
                ColorDiffuse = Color.Gold,
                ColorSpecular = Color.White,
                ColorShininess = 0.6
            };
            this.SecondSegmented.RenderMaterial = renderMaterial;
            this.SecondSegmented.Visible = true;
            this._partsInDebugViz.Add(libraryPartFirst);
            this._partsInDebugViz.Add(libraryPartSecond);
            var partsInDebugViz = this._partsInDebugViz;
            var secondSegmented = this.SecondSegmented;
            partsInDebugViz.Add(secondSegmented);
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// Uses the mesial segmented part, or the distal one if the mesial is missing, so at least
        /// one must exist. A negative z on its occlusal axis means the loaded bow has to be flipped
        /// before it is registered with the neighbors.
        /// </summary>
        public void LoadAndPlaceLibraryTeeth(
          List<Tooth> registerTeeth)
        {
            var flag = false;
            var segmented = this.MesialSegmented != null ? this.MesialSegmented : this.DistalSegmented;
            if (segmented.AxisOcclusal.z < 0.0)
                flag = true;
            this.LoadBow(registerTeeth);
            if (flag)
                this.FlipBow(registerTeeth);
            this.RegisterBowWithNeighbors(registerTeeth);
            // After registration, each tooth's placement is baked into its mesh. The tooth's
            // occlusal and mesial axes are then stored in mesh data so the orientation stays
            // available after the transform is applied.
            foreach (var tooth in registerTeeth)
            {
                var partToModify = this.GetPartToModify(tooth);
                if (partToModify != null)
                {
                    partToModify.ApplyTransformationToMesh();
                    var occlusalDirection = tooth.AxisOcclusal;
                    partToModify.SetMeshData_Direction("OcclusalDirection", occlusalDirection, true, true);
                    var meshDirection = tooth.AxisMesial;
                    partToModify.SetMeshData_Direction("MesialDirection", meshDirection, true, true);
                }
            }
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// Sorts the list in place along the jaw and clears the cached upper and lower bows, so the
        /// forced load rebuilds them. It places the teeth, updates pontics with an identity matrix,
        /// and returns the library model of _secondNeighbor.
        /// </summary>
        public ToothPart LoadAndPlaceSecondConsecutiveLibraryTooth(
          List<Tooth> teethForRegistration)
        {
            DentalData.ToothSorter.SortTeethAlongJaw(teethForRegistration);
            this.forceBowLibraryLoading = true;
            this.m_UpperToothBow = (BowOfTeeth)null;
            this.m_LowerToothBow = (BowOfTeeth)null;
            this.LoadTeethWithErrorHandling(teethForRegistration);
            this.LoadAndPlaceLibraryTeeth(teethForRegistration);
            var identity = Matrix4.Identity;
            this.UpdatePontics(identity, true);
            GC.KeepAlive((Object)this);
            return this.GetLibraryModel(this._secondNeighbor);
        }

        /// <summary>
        /// With both neighbors segmented, this returns true when the click is closer to the
        /// opposite side's part: a mesial click 3.0 from the mesial part and 1.5 from the distal
        /// part needs a swap.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckSwapNeededBeforeManualSegmentation(
          Vec3 clickPoint,
          [MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            if (this.BothToothSegmented)
            {
                ToothPart toothPart = mesialElseDistal ? this.MesialSegmented : this.DistalSegmented, otherToothPart = mesialElseDistal ? this.DistalSegmented : this.MesialSegmented;
                double num1 = toothPart.distanceTo(clickPoint), num2 = otherToothPart.distanceTo(clickPoint);
                GC.KeepAlive((Object)this);
                return num2 < num1;
            }
            // Returns false when nothing is segmented or the clicked side already has its part.
            // Otherwise the only segmented part belongs to the other side, and a click within 1.0
            // of it means the sides are swapped.
            if (!this.OneToothSegmented || mesialElseDistal && this.MesialSegmented != null || !mesialElseDistal && this.DistalSegmented != null)
                return false;
            ToothPart toothPart1 = this.MesialSegmented != null ? this.MesialSegmented : this.DistalSegmented;
            var num = toothPart1.distanceTo(clickPoint);
            GC.KeepAlive((Object)this);
            return num < 1.0;
        }

        /// <summary>
        /// Disposes the part before clearing the reference, so the caller must not keep using it
        /// afterwards.
        /// </summary>
        public void RemoveSecondNeighborSegmentedTooth()
        {
            if (this.SecondSegmented == null)
                return;
            ToothPart secondSegmented = this.SecondSegmented;
            if (secondSegmented != null)
                ((IDisposable)secondSegmented).Dispose();
            this.SecondSegmented = (ToothPart)null;
        }

        /// <summary>
        /// Overload that passes false for the extra flag of the three-argument version.
        /// </summary>
        private Matrix4 registerSingleTooth(DentalData.ToothPart segmentedTP, DentalData.ToothPart libTP)
        {
            return this.registerSingleTooth(segmentedTP, libTP, false);
        }

        /// <summary>
        /// The debug canvas is created once and kept out of the viewer.
        /// </summary>
        public void LoadLibrary(string libName)
        {
            if (this.debug_canvas == null)
                this.debug_canvas = new CanvasObject((Viewer)this.GetScene())
                {
                    IsAddedToViewer = false
                };
            // Forces the bow to reload from libName. With at least one segmented neighbor, the
            // full initial placement runs. Otherwise only the pontics are reloaded after
            // finalizing.
            try
            {
                this.forceBowLibraryLoading = true;
                this.m_UpperToothBow = (BowOfTeeth)null;
                this.m_LowerToothBow = (BowOfTeeth)null;
                this.SetOverrideFilename(libName);
                if (this.OneToothSegmented)
                {
                    this.InitialPlacementOfLibraryModels();
                }
                else
                {
                    this.FinalizeAction();
                    this.LoadPonticsOnly();
                }
                var identity = Matrix4.Identity;
                this.UpdatePontics(identity, true);
            }
            finally
            {
                // Runs even when loading throws. It restores the override filename to the current
                // tooth's default for this library, clears the force flag and takes the neighbor
                // library models out of the viewer, so only the current tooth's model stays shown.
                var toothNumber = this.CurrentTooth.ToothNumber;
                var modelFilename = LoadToothmodelProcessor.GetDefaultModelFilename(this.CurrentTooth, toothNumber, libName);
                this.SetOverrideFilename(modelFilename);
                this.forceBowLibraryLoading = false;
                if (this.MesialLibTP != null)
                    this.MesialLibTP.IsAddedToViewer = false;
                if (this.DistalLibTP != null)
                    this.DistalLibTP.IsAddedToViewer = false;
            }
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// Convenience overload with both extra flags false. The success flag is discarded.
        /// </summary>
        public Tuple<ToothPart, Vec3> EstimateClickPosition([MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            bool estimationSucceeded = false;
            return this.EstimateClickPosition(mesialElseDistal, false, false, ref estimationSucceeded);
        }

        /// <summary>
        /// Negates the stored axis and increments the inversion counter. Each setter calls
        /// StoreBackupInfo, so the backup is stored twice.
        /// </summary>
        public void FlipEstimatedMesialAxis()
        {
            this.EstimatedMesialAxisFromAlignment = -this.EstimatedMesialAxisFromAlignment;
            this.EstimatedMesialAxisFromAlignmentInversionCount = this.EstimatedMesialAxisFromAlignmentInversionCount + 1;
        }

        /// <summary>
        /// Appends the current tooth number to a side-specific prefix. For tooth 36 on the mesial
        /// side, the key is "SingleToothModelClickPointMesial36".
        /// </summary>
        public string NeighborClickpointMetaDataKey(
          [MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            var num = this.CurrentTooth.ToothNumber;
            var str1 = mesialElseDistal ? "SingleToothModelClickPointMesial" : "SingleToothModelClickPointDistal";
            var str2 = num;
            var metaDataKey = str1 + str2;
            GC.KeepAlive((Object)this);
            return metaDataKey;
        }

        /// <summary>
        /// Built like NeighborClickpointMetaDataKey with a different prefix, so the click point and
        /// its automatic flag get separate keys for the same tooth.
        /// </summary>
        public string NeighborClickpointAutomaticMetaDataKey(
          [MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            var num = this.CurrentTooth.ToothNumber;
            var str1 = mesialElseDistal ? "SingleToothModelMesialClickWasAutomatic" : "SingleToothModelDistalClickWasAutomatic";
            var str2 = num;
            var metaDataKey = str1 + str2;
            GC.KeepAlive((Object)this);
            return metaDataKey;
        }

        /// <summary>
        /// Matches the tooth against distal, mesial, current and second neighbor in that order and
        /// takes the first match's part. It returns that part's Location, or Vec3.NaN when no tooth
        /// matches or the matched part is null.
        /// </summary>
        private Vec3 GetCenterOfSegmentation(Tooth t)
        {
            ToothPart toothPart = null;
            if (t == this.DistalNeighbor)
                toothPart = this.DistalSegmented;
            else if (t == this.MesialNeighbor)
                toothPart = this.MesialSegmented;
            else if (t == this.CurrentTooth)
                toothPart = this.PreparationTP;
            else if (t == this._secondNeighbor)
                toothPart = this.SecondSegmented;
            if (toothPart != null)
            {
                var location = toothPart.Location;
                GC.KeepAlive((Object)this);
                return location;
            }

            GC.KeepAlive((Object)this);
            return Vec3.NaN;
        }

        /// <summary>
        /// Clears the TruSmile effect, vertex coloring and lighting overrides so that the plain
        /// side color from the configuration shows. The first texture is removed before the colors
        /// are refreshed. A null part is ignored.
        /// </summary>
        public void SetSegmentedRenderMaterial(ToothPart segmentedPart, [MarshalAs(UnmanagedType.U1)] bool mesialElseDistal)
        {
            if (segmentedPart != null)
            {
                DentalHelperLib.RenderEffectProvider.ClearTruSmile(segmentedPart);
                segmentedPart.UseVertexColoring = false;
                segmentedPart.HasVertexColoringLike2DTexture = false;
                segmentedPart.LightingOverrideLightColorSettingsMaterialEnabled = false;
                var renderMaterialForColor = DentalData.Config.ColorParams.GetRenderMaterialForColor(mesialElseDistal ? ((DentalConfig.ColorProvider)DentalData.Config.ColorParams).GetColor("LoadSingleToothmodelProcessorNew.MesialColor") : ((DentalConfig.ColorProvider)DentalData.Config.ColorParams).GetColor("LoadSingleToothmodelProcessorNew.DistalColor"));
                segmentedPart.RenderMaterial = renderMaterialForColor;
                segmentedPart.RemoveTexture(0);
                segmentedPart.RefreshColors();
                segmentedPart.IsAddedToViewer = true;
                GC.KeepAlive((Object)this);
            }
        }

        /// <summary>
        /// Swaps the points and the automatic flags through temporaries, then swaps the jaw scan
        /// references. Each click point setter stores the backup again.
        /// </summary>
        public void SwapNeighborClickState()
        {
            var mesialClickPoint = this.MesialClickPoint;
            var vec3 = this.DistalClickPoint;
            this.MesialClickPoint = vec3;
            this.DistalClickPoint = mesialClickPoint;
            var mesialClickWasAutomatic = this.MesialClickWasAutomatic;
            this.MesialClickWasAutomatic = this.DistalClickWasAutomatic;
            this.DistalClickWasAutomatic = mesialClickWasAutomatic;
            this.swapJawScanParts();
        }

        /// <summary>
        /// Exchanges only the two jaw scan fields. MesialJawScan and DistalJawScan follow the swap,
        /// and the segmented parts themselves are unchanged.
        /// </summary>
        public void swapJawScanParts()
        {
            var scanOfMesialSegmented = this.jawScanOfMesialSegmented;
            this.jawScanOfMesialSegmented = this.jawScanOfDistalSegmented;
            this.jawScanOfDistalSegmented = scanOfMesialSegmented;
        }

        public void setEstimatedMesialAxisFromAlignment(Vec3 estimatedMesialAxis) => this.EstimatedMesialAxisFromAlignment = estimatedMesialAxis;

        /// <summary>
        /// Registers each part from PartsForBackupSync with UndoRedo. That list can contain null
        /// entries for missing neighbor segmentations.
        /// </summary>
        public void InitBackupForTPs()
        {
            var currentLibTp = this.CurrentLibTP;
            foreach (var backupForTp in PartsForBackupSync)
                UndoRedo.AddPart((ViewerObject)backupForTp, true, true);
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// The estimator is initialized in PrepareAction, and the assertion checks that the tilt
        /// projection is applied only after that.
        /// </summary>
        public void TiltMesialAxisEstimator(Matrix4 tiltProjMat)
        {
            var flag = this.estimator.IsInitialized;
            Trace.Assert(flag, "estimator should be initialized when calling ReInitMesialAxisEstimator");
            this.estimator.ApplyTiltProject(tiltProjMat);
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// Owned by this processor. UndoAction calls its undo, and Destructor disposes it and
        /// clears the property.
        /// </summary>
        public AutoArticulatorProcessor UsedAutoArticulatorProcessor { get; set; } = (AutoArticulatorProcessor)null;

        public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming OnTheFlyInstantMorphingHelper { get; set; }

        //updates pontics according to current lib tooth transform
        public void UpdatePontics()
        {
            // Without a current library part, pontics are updated with the identity matrix.
            var iIndentity = Matrix4.Identity;
            if (this.CurrentLibTP != null)
            {
                // A missing stored transformation counts as identity. It is multiplied with the
                // part's world matrix in the order stored transformation times MatrixToWorld.
                Matrix4? matrix4 = this.CurrentLibTP.GetMeshData_Matrix4("LoadSingleToothTransformation");
                Matrix4 valueOrDefault = matrix4.GetValueOrDefault();
                if (!matrix4.HasValue)
                    valueOrDefault = Matrix4.Identity;
                var matrixToWorld = this.CurrentLibTP.MatrixToWorld;
                iIndentity = valueOrDefault * matrixToWorld;
            }
            this.UpdatePontics(iIndentity, true);
        }

        /// <summary>
        /// Walks the bridge list backwards, so removing entries does not shift the indexes still to
        /// be visited. Only pontics other than the current tooth are kept and loaded.
        /// </summary>
        private void LoadPonticsOnly()
        {
            var list = ToothSorter.FindBridge(this.CurrentTooth);
            for (var index = list.Count - 1; index >= 0; --index)
            {
                var tooth = list[index];
                if (!LoadToothmodelProcessor.IsPontic(tooth, false) || tooth == this.CurrentTooth)
                    list.Remove(tooth);
            }
            this.LoadTeethWithErrorHandling(list);
        }

        /// <summary>
        /// The jaw stays locked for the whole placement, and the lock is disposed in finally.
        /// Unlike LoadPonticsOnly, the current tooth is kept along with the pontics.
        /// </summary>
        private void InitialPlacementOfLibraryModels()
        {
            JawMovementLock jawMovementLock = (JawMovementLock)null;
            var jawMovementLock1 = new JawMovementLock();
            try {

                jawMovementLock = (JawMovementLock)jawMovementLock1;
                var list = ToothSorter.FindBridge(this.CurrentTooth);
                for (int index = list.Count - 1; index >= 0; index--) {
                    var tooth = list[index];
                    if (!IsPontic(tooth, false) && tooth != CurrentTooth)
                        list.Remove(tooth);
                }
                // Adds each segmented neighbor not already in the list. Sorting along the jaw puts
                // the teeth in bow order before loading, placement and storing the neighbor height
                // difference.
                if (this.DistalSegmented != null && !list.Contains(this.DistalNeighbor) && this.DistalNeighbor != null)
                    list.Add(this.DistalNeighbor);
                if (this.MesialSegmented != null && !list.Contains(this.MesialNeighbor))
                    list.Add(this.MesialNeighbor);
                ToothSorter.SortTeethAlongJaw(list);
                this.LoadTeethWithErrorHandling(list);
                this.LoadAndPlaceLibraryTeeth(list);
                this.StoreNeighborHeighDifference();
            }
            finally
            {
                ((IDisposable)jawMovementLock).Dispose();
            }
        }

        /// <summary>
        /// A missing library file for one tooth does not stop the loop, so the other teeth still
        /// load and are hidden. Only the first such exception is reported, once, after the loop.
        /// Other exception types propagate right away.
        /// </summary>
        private void LoadTeethWithErrorHandling(List<Tooth> teeth)
        {
            ToothLibraryFileNotFoundException libraryFileNotFoundException = null;
            foreach (var tooth in teeth)
            {
                try
                {
                    this.FinalizeActionForTooth(tooth);
                    if (this.GetLibraryModel(tooth) != null)
                        this.GetLibraryModel(tooth).Visible = false;
                }
                catch (ToothLibraryFileNotFoundException ex)
                {
                    if (libraryFileNotFoundException == null)
                        libraryFileNotFoundException = ex;
                }
            }

            if (libraryFileNotFoundException != null)
                DentalConfig.ErrorReporting.HandleException((Exception)libraryFileNotFoundException);
            // An error gathered in ProcessorException during finalization is thrown after all
            // teeth have been attempted.
            if (this.ProcessorException.Error)
                throw this.ProcessorException;
        }

        /// <summary>
        /// Passes true to the shared cached contact point lookup. The right-side variant below
        /// passes false.
        /// </summary>
        private Vec3 GetLeftContactPointWithCache(ToothPart part)
        {
            return this.GetContactPointWithCache(part, true);
        }

        private Vec3 GetRightContactPointWithCache(ToothPart part)
        {
            return this.GetContactPointWithCache(part, false);
        }

        /// <summary>
        /// Removes the library models of pontics in the current tooth's bridge, excluding the
        /// current tooth. Nothing happens while CurrentTooth is null.
        /// </summary>
        private void RemovePontics()
        {
            if (this.CurrentTooth != null)
            {
                foreach (var tooth in ToothSorter.FindBridge(this.CurrentTooth))
                {
                    if (LoadToothmodelProcessor.IsPontic(tooth, false) && tooth != this.CurrentTooth)
                    {
                        var libraryModel = this.GetLibraryModel(tooth);
                        if (libraryModel != null)
                            libraryModel.RemovePart();
                    }
                }
            }
            GC.KeepAlive((Object)this);
        }

        /// <summary>
        /// When disposing, Destructor runs first and base disposal follows in finally even if it
        /// throws. On the finalizer path only the base class disposes.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    this.Destructor();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
        }
    }
}
