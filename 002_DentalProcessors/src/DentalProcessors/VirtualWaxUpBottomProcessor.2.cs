/*
 * Computes a virtual wax-up bottom for the applicable teeth of one jaw on a background worker
 * thread, and provides the insertion-axis, undercut-display and input-selection helpers that go
 * with it. GetApplicableTeeth splits the candidate teeth by jaw, filters and ranks each jaw, then
 * returns one jaw's teeth together with its priority, unless RunOnLowerJaw forces the choice.
 * UpdateProstheticBaseBottom starts the worker under a fresh AsyncOperationWatchDog. Cancel,
 * FinalizeAction and disposal all join that thread before Cleanup runs, so the running flags and
 * native helpers are not torn down while the worker still uses them. The IncludeGingivaScan and
 * IncludePartialFramework setters recompute part visibility through GetAllUsedPartsForInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public unsafe partial class VirtualWaxUpBottomProcessor : IProcessor, IOnViewerFreeformDeformationHandlerManaged
    {
        public bool IncludeAllBottomPartsAndOnPreparationParts;
        private bool? m_PrepareMergedExcludedVerticesOfInputData;
        /// <summary>
        /// Worker thread created by UpdateProstheticBaseBottom; Cancel and FinalizeAction join it
        /// when IsRunning is true.
        /// </summary>
        private Thread m_Thread;
        /// <summary>
        /// Replaced on every run and disposed and nulled by Cancel, so WatchDog may return null
        /// between runs.
        /// </summary>
        private AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// Volatile so that a read from another thread sees the latest write; IsRunning and
        /// IsSuccess expose these two flags.
        /// </summary>
        private volatile bool m_IsRunning;
        private volatile bool m_IsSuccess;
        /// <summary>
        /// Raw native pointers; both the field initialisation before the try block and the block
        /// itself set them to null, so null means "not created yet".
        /// </summary>
        private DentalBase.IMesh* m_UndercutVisualizationHelperMesh;
        private DentalBase.PointSearch* m_VanillaMeshPointSearch;
        private DentalBase.PointSearch* m_JawScanPointSearch;
        private OnViewerFreeformDeformationHandlerNative* m_VirtualWaxupBaseBottomVisualizeHelper;
        private readonly HashSet<ToothPart> m_UpdateOnPreparationFeatureLabelsOnScanDataDone;
        private DentalBase.IMesh* m_ScanMesh;
        private bool m_ScanMeshIncludesGingivaScanIfItExisted;
        private bool m_ScanMeshIncludesPartialFrameworkScanIfItExisted;
        /// <summary>
        /// A zero vector here means "not set": the InsertionAxis getter then derives an axis from
        /// the teeth.
        /// </summary>
        private Vec3 m_insertionAxis;
        /// <summary>
        /// Null lets GetApplicableTeeth pick the jaw from priorities; true or false forces the
        /// lower or upper jaw.
        /// </summary>
        private bool? m_RunOnLowerJaw;
        private bool m_includeGingivaScan;
        private bool m_IncludePartialFramework;
        /// <summary>
        /// Texture slot that HideUndercuts uses for both the material override and the texture
        /// removal.
        /// </summary>
        private const int UnderCutTexId = 2;

        public VirtualWaxUpBottomProcessor()
        {
            m_UndercutVisualizationHelperMesh = null;
            m_VanillaMeshPointSearch = null;
            m_JawScanPointSearch = null;
            m_VirtualWaxupBaseBottomVisualizeHelper = null;
            m_UpdateOnPreparationFeatureLabelsOnScanDataDone = new HashSet<ToothPart>();
            m_ScanMesh = null;
            m_includeGingivaScan = false;
            // Stays true unless the whole try block completes; if any assignment throws, the
            // finally block disposes the base part of the half-built object and the exception
            // still propagates.
            bool disposePending = true;
            try
            {
                ControlTypeName = "DentalProcessorControls.VirtualWaxUpBottomProcessorControl";
                m_WatchDog = null;
                MultithreadAction = false;
                // Jaw movement permission and the default for including a partial framework both
                // come from application settings, captured once at construction.
                JawMovementAllowed = ApplicationSettings.VirtualWaxupProcessorJawMovementAllowed;
                m_IsRunning = false;
                m_UndercutVisualizationHelperMesh = null;
                m_VanillaMeshPointSearch = null;
                m_JawScanPointSearch = null;
                m_ScanMesh = null;
                m_DongleModuleID = 0;
                m_insertionAxis = Vec3.Zero;
                m_RunOnLowerJaw = null;
                IncludeAllBottomPartsAndOnPreparationParts = false;
                m_IncludePartialFramework = ApplicationSettings.PartialFrameworkImportedVirtualWaxupBottomIncludeAsScan;
                // Keeps this object reachable up to this point; the same call recurs before many
                // returns in this class.
                GC.KeepAlive(this);
                disposePending = false;
            }
            finally
            {
                if (disposePending)
                {
                    base.Dispose(true);
                }
            }
        }

        private void DestroyProcessor()
        {
            // Disposal through Dispose(true) goes through here; both dispose paths end in
            // ReleaseProcessor.
            ReleaseProcessor();
        }

        private void ReleaseProcessor()
        {
            // Cancel must come first: it stops and joins a running worker before Cleanup releases
            // what that worker may still be using.
            Cancel();
            Cleanup();
            // Clearing these public fields also ends special-part mode, which GetPartToModify,
            // GetVirtualWaxUpBottomPart and IsApplicableTooth check.
            FinishedCalculatingTheseParts = null;
            FreeformThisSpecialPartOnlyMode = null;
        }

        /// <summary>
        /// Both branches release the processor and then dispose the base; try/finally makes sure
        /// the base is disposed even if releasing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DestroyProcessor();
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
                    ReleaseProcessor();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }

        public List<ToothPart> FinishedCalculatingTheseParts;

        public ToothPart FreeformThisSpecialPartOnlyMode;


        public AsyncOperationWatchDog WatchDog => m_WatchDog;

        public bool IsRunning => m_IsRunning;

        public bool IsSuccess => m_IsSuccess;

        /// <summary>
        /// The getter falls back through five sources, in order, until it has a finite non-zero
        /// axis: the stored axis, bottom parts, first crown outlines, abutments or dies, scan
        /// parts, and finally the jaw's vertical axis.
        /// </summary>
        public Vec3 InsertionAxis
        {
            get
            {
                Vec3 result = m_insertionAxis;
                // Each source sums the occlusal axes of the matching parts and normalises the sum.
                // For example, (0,0,1) plus (0,1,0) gives (0,0.707,0.707). Axes that cancel to
                // zero make that source count as empty, and the next one is tried.
                if (result.isZeroVector || result.isNaN_Or_Infinity)
                {
                    Vec3 sum = Vec3.Zero;
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        // When GetVirtualWaxUpBottomPart returns a part, the same part is added
                        // once per tooth, so the normalised sum is just that part's axis. Each
                        // tooth's SimplifiedVirtualWaxUpBottom is used only when that call returns
                        // null.
                        ToothPart part = GetVirtualWaxUpBottomPart() ?? t[ToothPartType.SimplifiedVirtualWaxUpBottom];
                        if (part == null)
                        {
                            continue;
                        }
                        if (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector)
                        {
                            continue;
                        }
                        sum += part.AxisOcclusal;
                    }
                    if (!sum.isZeroVector)
                    {
                        result = sum.GetNormalized();
                    }
                }
                if (result.isZeroVector || result.isNaN_Or_Infinity)
                {
                    Vec3 sum = Vec3.Zero;
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        ToothPart part = t[ToothPartType.FirstCrownOutline];
                        if (part == null)
                        {
                            continue;
                        }
                        if (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector)
                        {
                            continue;
                        }
                        sum += part.AxisOcclusal;
                    }
                    if (!sum.isZeroVector)
                    {
                        result = sum.GetNormalized();
                    }
                }
                if (result.isZeroVector || result.isNaN_Or_Infinity)
                {
                    Vec3 sum = Vec3.Zero;
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        // A tooth with no abutment falls back to its die; a tooth with neither
                        // adds nothing.
                        ToothPart part = t[ToothPartType.Abutment];
                        if (part == null)
                        {
                            part = t[ToothPartType.Die];
                            if (part == null)
                            {
                                continue;
                            }
                        }
                        if (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector)
                        {
                            continue;
                        }
                        sum += part.AxisOcclusal;
                    }
                    if (!sum.isZeroVector)
                    {
                        result = sum.GetNormalized();
                    }
                }
                if (result.isZeroVector || result.isNaN_Or_Infinity)
                {
                    Vec3 sum = Vec3.Zero;
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        ToothPart scanMesh = null;
                        // Only the first scan-of-jaw part with a usable axis counts for each
                        // tooth, so every tooth adds at most one vector.
                        foreach (ToothPart part in t.GetAllPartsByType(ToothPartTypeCollection.ScanDataOfJaw))
                        {
                            if (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector)
                            {
                                continue;
                            }
                            scanMesh = part;
                            break;
                        }
                        if (scanMesh == null)
                        {
                            continue;
                        }
                        sum += scanMesh.AxisOcclusal;
                    }
                    if (!sum.isZeroVector)
                    {
                        result = sum.GetNormalized();
                    }
                }
                if (result.isZeroVector || result.isNaN_Or_Infinity)
                {
                    // Last resort: +Z for a lower jaw and -Z for an upper jaw, decided by the
                    // first applicable tooth. This needs at least one applicable tooth with a
                    // known IsLower, otherwise indexing or .Value throws.
                    result = ApplicableTeeth[0].IsLower.Value ? Vec3.AxisZ : -Vec3.AxisZ;
                }
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                // Stored unchanged; assigning a zero vector turns the derived fallback back on.
                m_insertionAxis = value;
            }
        }

        public bool? RunOnLowerJaw
        {
            get
            {
                return m_RunOnLowerJaw;
            }
            set
            {
                m_RunOnLowerJaw = value;
            }
        }

        public bool? PartialFrameworkImportAutomaticallyForce;

        public bool IncludeGingivaScan
        {
            get
            {
                return m_includeGingivaScan;
            }
            set
            {
                // Visibility is recomputed only when the value really changes: input parts that
                // GetAllUsedPartsForInput still selects are shown, and all other input parts are
                // hidden.
                if (value != m_includeGingivaScan)
                {
                    m_includeGingivaScan = value;
                    List<ToothPart> forInput = GetAllUsedPartsForInput();
                    foreach (ToothPart part in GetAllPartsForInput(false))
                    {
                        part.Visible = forInput.Contains(part);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns true as soon as the input parts include at least one gingiva scan and at least
        /// one part of any other type. An empty input, or one of a single kind, gives false.
        /// </summary>
        public bool GingivaScansAreOptional()
        {
            bool hasGingivaScan = false, hasNonGingivaScan = false;
            foreach (ToothPart part in GetAllPartsForInput(false))
            {
                bool isGingivaScan = (part.PartType == ToothPartType.GingivaScanOfJaw);
                hasGingivaScan |= isGingivaScan;

                // Going through an int is the same as negating isGingivaScan: every part that is
                // not a gingiva scan sets hasNonGingivaScan.
                int isGingivaScanInt = (isGingivaScan ? 1 : 0);
                hasNonGingivaScan |= (isGingivaScanInt == 0);
                if (hasGingivaScan && hasNonGingivaScan)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the user chooses to abort. Otherwise it removes the conflicting
        /// bottoms from the jaw and returns false, so processing can go on.
        /// </summary>
        public bool AbortBecauseOfExistingBottoms()
        {
            List<ToothPart> partsToRemove;
            var localTeeth = ApplicableTeeth;
            partsToRemove = [];
            foreach (Tooth t in localTeeth)
            {
                ToothPart bottom = t[ToothPartType.VirtualWaxUpBottom];
                // A bottom conflicts when its tooth set differs from the current applicable teeth;
                // the simplified bottom of that tooth is collected with it.
                if (bottom != null && !ToothList.AreEqual(bottom.Teeth, localTeeth, true))
                {
                    // A bottom shared by several teeth is reached once per tooth, so duplicates
                    // are skipped.
                    if (!partsToRemove.Contains(bottom))
                    {
                        partsToRemove.Add(bottom);
                    }
                    ToothPart simplifiedBottom = t[ToothPartType.SimplifiedVirtualWaxUpBottom];
                    if (simplifiedBottom != null)
                    {
                        if (!partsToRemove.Contains(simplifiedBottom))
                        {
                            partsToRemove.Add(simplifiedBottom);
                        }
                    }
                }
            }
            if (partsToRemove.Count > 0)
            {
                string partsStr = "";
                foreach (ToothPart p in partsToRemove)
                {
                    string partName = p.Name;
                    string nl = "\n";
                    // Each part name is put on its own line after the translated question.
                    partsStr += nl + partName;
                }

                string[] options = new string[2];
                options[0] = "VirtualWaxupBottomProcessor.RemoveInterferingBottomParts";
                options[1] = "VirtualWaxupBottomProcessor.Abort";
                int result = MultiMessageBox.Show(ConfigBase.Translation["VirtualWaxupBottomProcessor.RemoveInterferingBottomPartsQuestion"] + partsStr, options);
                // Index 1 is the second entry of options, the Abort choice; any other result
                // removes the listed parts.
                if (result is 1)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                GetJaw().RemoveParts(partsToRemove);
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Starts from all input parts and removes gingiva scans and partial frameworks unless
        /// their Include flags are set. If nothing is left, the removed gingiva scans are returned
        /// instead, so a jaw with only a gingiva scan still has input.
        /// </summary>
        public List<ToothPart> GetAllUsedPartsForInput()
        {
            var t = GetAllPartsForInput(false);
            List<ToothPart> incMerged = [];
            if (!IncludeGingivaScan)
            {
                for (int i = 0; i < t.Count; i++)
                {
                    if (t[i].PartType == ToothPartType.GingivaScanOfJaw)
                    {
                        incMerged.Add(t[i]);
                        t.RemoveAt(i);
                        // Stepping the index back after RemoveAt makes the next element, which
                        // moved into slot i, get checked too.
                        i--;
                    }
                }
            }
            if (!IncludePartialFramework)
            {
                for (int i = 0; i < t.Count; i++)
                {
                    if (t[i].PartType == ToothPartType.PartialFramework)
                    {
                        t.RemoveAt(i);
                        i--;
                    }
                }
            }
            if (t.Count == 0)
            {
                // Example: the input is a single gingiva scan and IncludeGingivaScan is false, so
                // t becomes empty and the gingiva scan is returned. Removed partial frameworks
                // never come back this way.
                t = incMerged;
            }
            GC.KeepAlive(this);
            return t;
        }

        public bool IncludePartialFramework
        {
            get
            {
                return m_IncludePartialFramework;
            }
            set
            {
                // As with IncludeGingivaScan, visibility is recomputed only on a real change, from
                // the list GetAllUsedPartsForInput now returns.
                if (m_IncludePartialFramework != value)
                {
                    m_IncludePartialFramework = value;
                    List<ToothPart> forInput = GetAllUsedPartsForInput();
                    foreach (ToothPart part in GetAllPartsForInput(false))
                    {
                        part.Visible = forInput.Contains(part);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the scrubbing diameter only when the milling type is not Scrubbing; it returns 0
        /// for a null tooth, for a missing or non-positive diameter, or when the type is Scrubbing.
        /// </summary>
        public static double GetBottomMillingDiameterParameterOrZeroIfNotRequired(Tooth t)
        {
            if (t == null)
            {
                return 0d;
            }
            // The bottom-specific parameter is tried first and the standard parameter is used when
            // it is NaN; the cast to float narrows the value's precision.
            float scrubValue = (float)t.GetConstructionParam(ConstructionParam.VirtualWaxUpBottomScrubbingDiameter, false);
            if (double.IsNaN(scrubValue))
            {
                scrubValue = (float)t.GetConstructionParam(ConstructionParam.StandardScrubbingDiameter, false);
            }
            if (double.IsNaN(scrubValue) || scrubValue <= 0f)
            {
                scrubValue = 0f;
            }
            // The milling type comes from the same specific-then-standard lookup. A NaN or
            // unrecognised value matches neither branch, leaves mode null and keeps the diameter.
            double millValue = t.GetConstructionParam(ConstructionParam.VirtualWaxUpBottomMillingType, false);
            if (double.IsNaN(millValue))
            {
                millValue = t.GetConstructionParam(ConstructionParam.StandardMillingType, false);
            }
            MillingMode? mode = null;
            if (millValue == (double)MillingMode.Milling)
            {
                mode = MillingMode.Milling;
            }
            else if (millValue == (double)MillingMode.Scrubbing)
            {
                mode = MillingMode.Scrubbing;
            }
            // Example: diameter 1.2 with type Milling returns about 1.2; the same diameter with
            // type Scrubbing returns 0.
            if (mode.HasValue && mode.Value == MillingMode.Scrubbing)
            {
                scrubValue = 0f;
            }
            return scrubValue;
        }

        public static ToothPart GetUndercutVisualizer(ToothPart parent)
        {
            if (parent == null)
            {
                return null;
            }
            // The lookup goes through parent.Tooth only, whereas CreateUndercutVisualizer adds the
            // visualizer to every tooth of the parent.
            return parent.Tooth.GetPartByType(ToothPartType.UndercutVisualization);
        }

        private static ToothPart CreateUndercutVisualizer(ToothPart parent)
        {
            ToothPart result = new ToothPart(ToothPartType.UndercutVisualization, parent.Scene);
            // The visualizer shares the parent's mesh and copies its material and opacity. It gets
            // a small render depth offset, so it draws separately from the parent, and is excluded
            // from serialization.
            MeshFactoryDotNet.CreateSharedMesh(parent, result);
            RenderMaterial parentRm = parent.RenderMaterial;
            result.RenderMaterial = parentRm;
            result.IsAddedToViewer = true;
            result.RenderDepthOffset = 0.010;
            result.SerializationDisabled = true;
            result.Opacity = parent.Opacity;
            // Added to each tooth of the parent, so it is removed or found through any of them.
            foreach (Tooth tooth in parent.Teeth)
            {
                tooth.AddPart(result);
            }
            return result;
        }

        private static ToothPart GetOrCreateUndercutVisualizer(ToothPart parent)
        {
            ToothPart result = GetUndercutVisualizer(parent);
            if (result != null)
            {
                return result;
            }
            return CreateUndercutVisualizer(parent);
        }

        private static void RemoveUndercutVisualizer(ToothPart parent)
        {
            ToothPart part = GetUndercutVisualizer(parent);
            if (part != null)
            {
                part.RemovePart();
                // Windows Forms reports InvokeRequired when the caller is not on the control's
                // thread. In that case disposal is queued onto the viewer's thread with
                // BeginInvoke; otherwise the part is disposed directly.
                if (!part.IsDisposedViewerObject && part.Viewer != null && ((System.Windows.Forms.Control)part.Viewer).InvokeRequired)
                {
                    Viewer viewer = part.Viewer;

                    object[] parameter = [part];
                    Module1.DisposeVisualizerDelegate del = Module1.DisposeVisualizer;
                    ((System.Windows.Forms.Control)viewer).BeginInvoke(del, parameter);
                }
                else
                {
                    part.Dispose();
                }
            }
        }

        /// <summary>
        /// Used to determine if the tooth uses a design mode which prevents the virtual waxup on the bottom even if no other requirements are violated.
        /// </summary>
        /// <param name="t">The tooth to check.</param>
        /// <returns>true if no virtual wax bottom should be created for this tooth, otherwise false.</returns>
        private static bool VirtualWaxUpProhibited(Tooth t)
        {
            return VirtualGingivaDesignHelper.GetDesignMode(t) == VirtualGingivaDesignMode.Prohibited ? true : false;
        }

        /// <summary>
        /// Disposes any earlier watchdog and creates a new one with 18 main progress steps. The
        /// flags are set before the thread starts, so a caller polling IsRunning sees true at once;
        /// the thread receives this processor as its parameter.
        /// </summary>
        public void UpdateProstheticBaseBottom()
        {
            m_WatchDog?.Dispose();
            m_WatchDog = new AsyncOperationWatchDog();
            m_WatchDog.MainStepCount = 18;
            m_IsRunning = true;
            m_IsSuccess = false;
            Thread thread = new Thread(AsyncUpdateProstheticBaseBottom);
            m_Thread = thread;
            m_Thread.Name = "VirtualWaxUpBottomProcessor";
            m_Thread.Start(this);
        }

        /// <summary>
        /// Has an effect only while IsRunning is true. It asks the watchdog to cancel and then
        /// blocks until the worker thread ends, before resetting the watchdog and both flags.
        /// </summary>
        public void Cancel()
        {
            if (IsRunning)
            {
                if (m_Thread != null)
                {
                    m_WatchDog.CancelAsync();
                    m_Thread.Join();
                }
                m_WatchDog?.Dispose();
                m_WatchDog = null;
                m_IsRunning = false;
                m_IsSuccess = false;
            }
        }

        public override void FinalizeAction()
        {
            // Waits for a running worker to finish without cancelling it, so Cleanup does not run
            // while the computation is still in progress.
            if (IsRunning)
            {
                m_Thread.Join();
            }
            Cleanup();
            base.FinalizeAction();
        }

        public override void UndoAction()
        {
            Cleanup();
            base.UndoAction();
        }

        public override void MarkProcessorUsed()
        {
            // Parts shared by several teeth are reached once per tooth; the processed list makes
            // sure each part is marked only once.
            List<ToothPart> processed = [];
            ToothPartTypeCollection necessaryParts = GetInputParts();
            ToothPartTypeCollection parts = GetModifiedParts();
            // Input types and modified types are combined, and duplicates are removed before the
            // lookup.
            ToothPartTypeCollection affectedPartTypes = necessaryParts.Join(parts);
            affectedPartTypes.RemoveDuplictates();
            foreach (Tooth t in ApplicableTeeth)
            {
                foreach (ToothPart part in t.GetPartsOfTypes(affectedPartTypes))
                {
                    if (!processed.Contains(part))
                    {
                        processed.Add(part);
                        part.SetProcessorsUsed(GetType());
                    }
                }
            }
            GC.KeepAlive(this);
        }

        public void HideUndercuts()
        {
            foreach (ToothPart part in GetAllPartsForInput(false))
            {
                // For every input part, the override is set on the undercut texture slot and that
                // texture is removed.
                part.SetMaterialOverrideForTextures(UnderCutTexId, true);
                part.RemoveTexture(UnderCutTexId);
            }
            GC.KeepAlive(this);
        }

        public void SetInsertionDirectionFromView()
        {
            Vec3 viewDir = ((Viewer)GetScene()).ViewDirection;
            // The insertion direction is the opposite of the view direction, pointing back toward
            // the viewer; the undercut display is then refreshed for the new axis.
            Vec3 newInsertionDir = -viewDir;
            InsertionAxis = newInsertionDir;
            ShowUndercuts();
        }

        public virtual void OnViewerFreeformDeformation(ViewerObject viewerObject, DentalBase.CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            // The viewer object is cast to ToothPart, which throws InvalidCastException for any
            // other type.
            VisualizeUndercutsOnBottom((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        /// <summary>
        /// Checks for required dongle modules.
        /// </summary>
        /// <returns>
        /// Always null, as this processor requires no dongle module.
        /// </returns>
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            GC.KeepAlive(this);
            return null;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Because this class's DongleModuleCheckDirect returns null, the result here is an
            // empty collection; every part type is forbidden only when an override returns false.
            bool? dongleCheck = DongleModuleCheckDirect(null);
            if (dongleCheck == false)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }
            ToothPartTypeCollection result2 = [];
            GC.KeepAlive(this);
            return result2;
        }

        /// <summary>
        /// returns all tooth parts, which are required as input for this Processor.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.MainAnatomicScan,
                ToothPartType.MergedTeethScan,
                ToothPartType.GingivaScanOfJaw,
                ToothPartType.OppositeScan,
                ToothPartType.OppositeScanBite,
                ToothPartType.ScrewChannel,
                ToothPartType.PartialFramework,
                ToothPartType.WaxUp);
        }

        /// <summary>
        /// returns a list of tooth part types which are changed by this Processor.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Everything read as input is also reported as modified, plus the VirtualWaxUpBottom
            // part type.
            ToothPartTypeCollection result = GetInputParts().Join(ToothPartType.VirtualWaxUpBottom);
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPart GetPartToModify(Tooth t)
        {
            // In special-part mode that single part is modified for every tooth; otherwise the
            // base choice applies.
            var res = FreeformThisSpecialPartOnlyMode;
            if (res != null)
            {
                return res;
            }
            return base.GetPartToModify(t);
        }

        /// <summary>
        /// Returns the virtual wax bottom of the first tooth, which has one. Returns null otherwise.
        /// </summary>
        public virtual ToothPart GetVirtualWaxUpBottomPart()
        {
            // In special-part mode the chosen part is returned for every tooth, which also feeds
            // the InsertionAxis getter.
            var res = FreeformThisSpecialPartOnlyMode;
            if (res != null)
            {
                return res;
            }
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart part = t[ToothPartType.VirtualWaxUpBottom];
                if (part != null)
                {
                    GC.KeepAlive(this);
                    return part;
                }
            }
            return null;
        }

        public ToothPartTypeCollection GetVisiblePartTypes()
        {
            return GetInputParts();
        }

        public List<ToothPart> GetVisibleParts()
        {
            List<ToothPart> result = [];
            // A part of the jaw is returned when its type is an input type and it belongs to at
            // least one applicable tooth.
            foreach (ToothPart t in GetJaw().AllParts)
            {
                if (GetVisiblePartTypes().Contains(t.PartType))
                {
                    List<Tooth> applicableTeeth = t.Teeth;
                    if (ApplicableTeeth.Intersect(applicableTeeth).Any())
                    {
                        result.Add(t);
                    }
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
                ConstructionParam.BottomMarginLimitOccInCrown,
                ConstructionParam.FromBottomMarginLimitOccToBottomMarginLimitGing,
                ConstructionParam.BottomMarginLimitOccInAbutment,
                ConstructionParam.FromBottomMarginLimitOccToWaxUpBottomMarginLimitGing,
                ConstructionParam.PartialFrameworkVirtualWaxupBottomMarginLimitOccEdgePercentage,
                ConstructionParam.VirtualWaxUpBottomScrubbingDiameter,
                ConstructionParam.VirtualWaxUpBottomMillingType,
                ConstructionParam.Margin_Limit_Ging_Or_Omitt_in_Implant_Type_Substructure_Scan_Wizard);
        }

        #region applicable Teeth

        /// <summary>
        /// Returns false to exclude the tooth, true to accept it outright in special-part mode, or
        /// null to give no verdict here; toothPriority may be lowered to 0 along the way.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t == null)
            {
                return false;
            }
            if (FreeformThisSpecialPartOnlyMode != null)
            {
                return true;
            }
            // A tooth carrying a merged bridge, a merged waxup or a calculated bridge is accepted
            // only under two conditions. If it has no partial framework part, it must itself be a
            // partial framework reconstruction with the matching setting on. In every case the
            // imported-partial-framework setting must allow merged parts.
            if (t.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.CalculatedBridge)) != null)
            {
                if (t[ToothPartType.PartialFramework] == null)
                {
                    if (t.ReconstructionType != ReconstructionType.ParticalFramework || !ApplicationSettings.PartialFrameworkReconstructionTypeVirtualWaxupBottomAllowWithMergedParts)
                    {
                        return false;
                    }
                }
                if (!ApplicationSettings.PartialFrameworkImportedVirtualWaxupBottomAllowWithMergedParts)
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }

            //check if vwu bottom is allowed
            if (VirtualGingivaDesignHelper.GetDesignMode(t) == VirtualGingivaDesignMode.Prohibited && t[ToothPartType.VirtualWaxUpBottom] == null)
            {
                GC.KeepAlive(this);
                return false;
            }
            if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(t.ReconstructionType))
            {
                //priority 0 for teeth without any reconstruction type
                toothPriority = 0;
            }
            else
            {
                // Screw-retained crown-on-substructure teeth get priority 0 when the skip setting
                // is on.
                if (t.ImplantType == ImplantType.ScrewRetained && t.ReconstructionType == ReconstructionType.CrownOnSubstructuresToothLayer && ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom)
                {
                    toothPriority = 0;
                }
                // Mockup margins or outlines lower the priority to 0 only for teeth that are not
                // screw-retained.
                if (t[ToothPartType.MockupPreparationMargin] != null || t[ToothPartType.MockupFirstCrownOutline] != null)
                {
                    if (t.ImplantType != ImplantType.ScrewRetained)
                    {
                        toothPriority = 0;
                    }
                }
            }
            GC.KeepAlive(this);
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Teeth for which neither IsUpper nor IsLower is true are dropped here and reach
            // neither jaw list.
            List<Tooth> upperTryTeeth = [];
            List<Tooth> lowerTryTeeth = [];
            foreach (Tooth current in tryTeeth)
            {
                if (current.IsUpper is true)
                {
                    upperTryTeeth.Add(current);
                }
                else if (current.IsLower is true)
                {
                    lowerTryTeeth.Add(current);
                }
            }
            // Each jaw gets its own copy of the incoming priority, so the base call can rank each
            // jaw separately.
            int upperPriority = priority;
            int lowerPriority = priority;

            List<Tooth> upperJaw = base.GetApplicableTeeth(upperTryTeeth, ref upperPriority);
            List<Tooth> lowerJaw = base.GetApplicableTeeth(lowerTryTeeth, ref lowerPriority);
            if (upperJaw.Count == 0 && lowerJaw.Count == 0)
            {
                GC.KeepAlive(this);
                return [];
            }
            // A jaw with no teeth of a real reconstruction type is emptied further down; if
            // neither jaw has any, the result is empty at once.
            List<Tooth> lowerTeethReal = ToothList.GetTeethWithRealReconstructionTypes(lowerJaw);
            List<Tooth> upperTeethReal = ToothList.GetTeethWithRealReconstructionTypes(upperJaw);
            if (upperTeethReal.Count == 0 && lowerTeethReal.Count == 0)
            {
                GC.KeepAlive(this);
                return [];
            }
            // In mockup-only mode, only custom scanned mockup cones count as real teeth.
            if (Module1.ProcessOnlyMockupTeeth)
            {
                foreach (Tooth t in new List<Tooth>(lowerTeethReal))
                {
                    if (t.ReconstructionType != ReconstructionType.CustomScannedMockupCone)
                    {
                        lowerTeethReal.Remove(t);
                    }
                }
                foreach (Tooth t in new List<Tooth>(upperTeethReal))
                {
                    if (t.ReconstructionType != ReconstructionType.CustomScannedMockupCone)
                    {
                        upperTeethReal.Remove(t);
                    }
                }
                if (upperTeethReal.Count == 0 && lowerTeethReal.Count == 0)
                {
                    GC.KeepAlive(this);
                    return [];
                }
            }
            if (lowerTeethReal.Count == 0)
            {
                lowerJaw.Clear();
            }
            if (upperTeethReal.Count == 0)
            {
                upperJaw.Clear();
            }
            // A jaw whose real teeth cannot be designed yet because bottoms are missing is cleared
            // completely.
            if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(lowerTeethReal))
            {
                lowerTeethReal.Clear();
                lowerJaw.Clear();
            }
            if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(upperTeethReal))
            {
                upperTeethReal.Clear();
                upperJaw.Clear();
            }
            if (upperJaw.Count == 0 && lowerJaw.Count == 0)
            {
                GC.KeepAlive(this);
                return [];
            }
            // Captured before the bridge check and the priority rules; the final jaw choice
            // depends on these flags.
            bool isLowerJawProcessOveralPossible = lowerJaw.Count > 0;
            bool isUpperJawProcessOveralPossible = upperJaw.Count > 0;
            for (int jawInd = 0; jawInd < 2; jawInd++)
            {
                List<Tooth> jawList;
                if (jawInd == 0)
                {
                    jawList = upperJaw;
                }
                else
                {
                    jawList = lowerJaw;
                }
                if (jawList != null && jawList.Count > 0)
                {
                    // Besides the bridges this jaw could form, the bridges already built from the
                    // given parts are added. A bridge tooth outside the jaw list that is a waxup
                    // or not Prohibited, and that still lacks required bottoms, makes the whole
                    // jaw unusable.
                    List<List<Tooth>> possibleBridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(jawList, false, ReconstructionTypeCollection.TeethWithoutReconstruction);
                    if (possibleBridges != null && possibleBridges.Count > 0)
                    {
                        ToothPartTypeCollection calcBridgeParts = ToothPartTypeCollection.ConnectingParts;
                        calcBridgeParts = calcBridgeParts.Join(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                        calcBridgeParts = calcBridgeParts.Join(ToothPartType.SimplifiedVirtualWaxUpBottom);
                        List<ToothList> foundBridges = ToothSorter.FindBridges(jawList, false, false, calcBridgeParts.Join(ToothPartType.VirtualWaxUpBottom));
                        if (foundBridges != null)
                        {
                            foreach (List<Tooth> bridge in foundBridges)
                            {
                                possibleBridges.Add(bridge);
                            }
                        }

                        bool designNotPossible = false;
                        foreach (List<Tooth> currentBridge in possibleBridges)
                        {
                            foreach (Tooth bridgeTooth in currentBridge)
                            {
                                if (!jawList.Contains(bridgeTooth))
                                {
                                    if ((ReconstructionTypeCollection.Waxups.Contains(bridgeTooth.ReconstructionType) ||
                                        VirtualGingivaDesignHelper.GetDesignMode(bridgeTooth) != VirtualGingivaDesignMode.Prohibited)
                                        && VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(bridgeTooth))
                                    {
                                        designNotPossible = true;
                                        break;
                                    }
                                }
                            }
                            if (designNotPossible)
                            {
                                break;
                            }
                        }
                        if (designNotPossible)
                        {
                            if (jawInd == 0)
                            {
                                upperJaw.Clear();
                                upperTeethReal.Clear();
                            }
                            else
                            {
                                lowerJaw.Clear();
                                lowerTeethReal.Clear();
                            }
                        }
                    }
                }
            }
            if (upperJaw.Count == 0 && lowerJaw.Count == 0)
            {
                GC.KeepAlive(this);
                return [];
            }
            List<VirtualGingivaDesignMode> lowerDesignModes = new List<VirtualGingivaDesignMode>(VirtualGingivaDesignHelper.GetDesignModes(lowerTeethReal));
            List<VirtualGingivaDesignMode> upperDesignModes = new List<VirtualGingivaDesignMode>(VirtualGingivaDesignHelper.GetDesignModes(upperTeethReal));

            bool lowerHighPrioByImplant = false, upperHighPrioByImplant = false;
            // Lower jaw first, then upper. The first screw-retained tooth without a bottom that
            // meets the implant conditions raises its jaw to HighPriority and marks that the raise
            // came from an implant.
            for (int jawInd = 1; jawInd >= 0; jawInd--)
            {
                List<Tooth> jawList;
                if (jawInd == 1)
                {
                    jawList = lowerJaw;
                }
                else
                {
                    jawList = upperJaw;
                }
                if (jawList != null && jawList.Count > 0)
                {
                    foreach (Tooth tooth in jawList)
                    {
                        if (tooth.ImplantType == ImplantType.ScrewRetained && tooth[ToothPartType.VirtualWaxUpBottom] == null &&
                            (tooth[ToothPartType.Screw] == null ||
                            tooth.ReconstructionType == ReconstructionType.OffsetSubstructure && !ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing ||
                            tooth.ReconstructionType == ReconstructionType.CrownOnSubstructuresToothLayer && ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom ||
                            tooth[ToothPartType.MockupPreparationMargin] != null && ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaBottomInWizard &&
                            tooth.GetConstructionParam(ConstructionParam.Margin_Limit_Ging_Or_Omitt_in_Implant_Type_Substructure_Scan_Wizard, false) >= 0d)
                            && (!ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom ||
                            (tooth.ReconstructionType != ReconstructionType.CrownOnSubstructuresToothLayer && tooth.ReconstructionType != ReconstructionType.OffsetCoping) ||
                            tooth.ImplantType != ImplantType.ScrewRetained || tooth[ToothPartType.MockupPreparationMargin] != null || tooth[ToothPartType.MockupFirstCrownOutline] != null))
                        {
                            if (jawInd == 1)
                            {
                                lowerPriority = HighPriority;
                                lowerHighPrioByImplant = true;
                            }
                            else
                            {
                                upperPriority = HighPriority;
                                upperHighPrioByImplant = true;
                            }
                            break;
                        }
                    }
                }
            }
            // Taken before the gingiva-mode rule below, which may reset priority to 0; the
            // crown-and-abutment rule uses these flags to tell that a jaw was positive before the
            // reset.
            bool hasLowerTeethToProcess = (lowerPriority > 0);
            bool hasUpperTeethToProcess = (upperPriority > 0);
            // A jaw whose design modes include Gingiva but neither Restricted nor WithoutGingiva
            // drops to priority 0, unless an implant raised it.
            if (lowerDesignModes.Contains(VirtualGingivaDesignMode.Gingiva) && !lowerDesignModes.Contains(VirtualGingivaDesignMode.Restricted) && !lowerDesignModes.Contains(VirtualGingivaDesignMode.WithoutGingiva))
            {
                int setValue;
                if (lowerHighPrioByImplant)
                {
                    setValue = lowerPriority;
                }
                else
                {
                    setValue = 0;
                }
                lowerPriority = setValue;
            }

            if (upperDesignModes.Contains(VirtualGingivaDesignMode.Gingiva) && !upperDesignModes.Contains(VirtualGingivaDesignMode.Restricted) && !upperDesignModes.Contains(VirtualGingivaDesignMode.WithoutGingiva))
            {
                int setValue;
                if (upperHighPrioByImplant)
                {
                    setValue = upperPriority;
                }
                else
                {
                    setValue = 0;
                }
                upperPriority = setValue;
            }
            // When the setting is on, a jaw that was positive but is now 0 goes back to
            // HighPriority if any real tooth has a crown together with an abutment or a screw
            // channel.
            if (ApplicationSettings.VirtualWaxupPonticsOnCrownAndAbutmentBottomsRequireVirtualWaxupBottom)
            {
                if (hasLowerTeethToProcess && lowerPriority == 0)
                {
                    foreach (Tooth t in lowerTeethReal)
                    {
                        if (t[ToothPartType.Crown] != null && (t[ToothPartType.Abutment] != null || t[ToothPartType.ScrewChannel] != null))
                        {
                            lowerPriority = HighPriority;
                            break;
                        }
                    }
                }
                if (hasUpperTeethToProcess && upperPriority == 0)
                {
                    foreach (Tooth t in upperTeethReal)
                    {
                        if (t[ToothPartType.Crown] != null && (t[ToothPartType.Abutment] != null || t[ToothPartType.ScrewChannel] != null))
                        {
                            upperPriority = HighPriority;
                            break;
                        }
                    }
                }
            }
            bool lowerHighPrio = lowerPriority == HighPriority;
            bool upperHighPrio = upperPriority == HighPriority;
            // Checked only when neither jaw is high yet. A jaw becomes high if it has a model or
            // mockup tooth, read from a main anatomic scan, that has no bottom, was not yet
            // processed here and is not postponed, and if none of its main-scan teeth has a mockup
            // preparation margin.
            if (!lowerHighPrio && !upperHighPrio && ApplicationSettings.VirtualWaxupPonticWithoutWaxupScanRequireVirtualWaxupBottom)
            {
                for (int jawInd = 1; jawInd >= 0; jawInd--)
                {
                    List<Tooth> jawList;
                    if (jawInd == 1)
                    {
                        jawList = lowerJaw;
                    }
                    else
                    {
                        jawList = upperJaw;
                    }
                    if (jawList != null && jawList.Count > 0)
                    {
                        List<Tooth> jawTooths;
                        if (jawInd == 1)
                        {
                            jawTooths = lowerTeethReal;
                        }
                        else
                        {
                            jawTooths = upperTeethReal;
                        }
                        bool hasModelOrMockupTooth = false;
                        bool hasMockupPreparationMargin = false;
                        bool bottomRequired = false;
                        foreach (Tooth t in jawTooths)
                        {
                            ToothPart scan = GetPartForInput(t);
                            if (scan != null && scan.PartType == ToothPartType.MainAnatomicScan)
                            {
                                if (t[ToothPartType.MockupPreparationMargin] != null)
                                {
                                    hasMockupPreparationMargin = true;
                                }
                                if (t.ReconstructionType == ReconstructionType.ModelWithoutOpposing || t.ReconstructionType == ReconstructionType.CustomScannedMockupCone)
                                {
                                    hasModelOrMockupTooth = true;
                                    if (t[ToothPartType.VirtualWaxUpBottom] == null && !scan.GetProcessorsUsed(GetType()) &&
                                        CheckModelCreatorModePostponesThisToothInWizard(t) != true)
                                    {
                                        bottomRequired = true;
                                    }
                                }
                            }
                        }
                        if (hasModelOrMockupTooth && !hasMockupPreparationMargin && bottomRequired)
                        {
                            if (jawInd == 1)
                            {
                                lowerPriority = HighPriority;
                            }
                            else
                            {
                                upperPriority = HighPriority;
                            }
                        }
                    }
                }
            }
            lowerHighPrio = lowerPriority == HighPriority;
            upperHighPrio = upperPriority == HighPriority;
            // Also checked only when neither jaw is high. The jaw's full tooth list is scanned, or
            // the try teeth when the jaw is unknown. The first reconstructed tooth that is an
            // implant, has another bottom type, or has a reconstruction type other than the listed
            // simple ones stops the scan and blocks the raise.
            if (!lowerHighPrio && !upperHighPrio && ApplicationSettings.VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottom)
            {
                for (int jawInd = 1; jawInd >= 0; jawInd--)
                {
                    List<Tooth> jawList;
                    if (jawInd == 1)
                    {
                        jawList = lowerJaw;
                    }
                    else
                    {
                        jawList = upperJaw;
                    }
                    if (jawList != null && jawList.Count > 0)
                    {
                        List<Tooth> realTeeth;
                        List<Tooth> jawTooths;
                        if (jawInd == 1)
                        {
                            realTeeth = lowerTeethReal;
                            jawTooths = lowerTryTeeth;
                        }
                        else
                        {
                            realTeeth = upperTeethReal;
                            jawTooths = upperTryTeeth;
                        }
                        Jaw jaw = jawList[0].Jaw;
                        if (jaw != null)
                        {
                            if (jawInd == 1)
                            {
                                jawTooths = jaw.LowerTeeth;
                            }
                            else
                            {
                                jawTooths = jaw.UpperTeeth;
                            }
                        }
                        bool hasOtherReconstruction = false;
                        bool hasScanInput = false;
                        bool hasImplant = false;
                        bool hasOtherBottom = false;
                        bool bottomRequired = false;
                        foreach (Tooth t in jawTooths)
                        {
                            if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
                            {
                                if (t.ImplantType != ImplantType.Natural && t.ImplantType != ImplantType.Undefined)
                                {
                                    hasImplant = true;
                                    break;
                                }
                                if (t.GetPartByType(ToothPartTypeCollection.Bottoms.Minus(ToothPartType.VirtualWaxUpBottom)) != null)
                                {
                                    hasOtherBottom = true;
                                    break;
                                }
                                if (!(t.ReconstructionType == ReconstructionType.ModelWithoutOpposing || t.ReconstructionType == ReconstructionType.CustomScannedMockupCone
                                    || t.ReconstructionType == ReconstructionType.SlePreparation || t.ReconstructionType == ReconstructionType.JustTooth || t.ReconstructionType == ReconstructionType.CementRetained
                                    || (t.ReconstructionType == ReconstructionType.ParticalFramework && ApplicationSettings.VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottomConsiderPartialFramework)))
                                {
                                    hasOtherReconstruction = true;
                                    break;
                                }
                                ToothPart scan = GetPartForInput(t);
                                if (scan != null && (scan.PartType == ToothPartType.MainAnatomicScan || scan.PartType == ToothPartType.MergedTeethScan))
                                {
                                    hasScanInput = true;
                                    // A bottom is required only for a real tooth whose scan input
                                    // has no bottom, was not processed here and is not postponed.
                                    // A break above can end the scan before such a tooth is
                                    // reached.
                                    if (t[ToothPartType.VirtualWaxUpBottom] == null && !scan.GetProcessorsUsed(GetType()) &&
                                        CheckModelCreatorModePostponesThisToothInWizard(t) != true)
                                    {
                                        if (realTeeth.Contains(t))
                                        {
                                            bottomRequired = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (hasScanInput && !hasImplant && !hasOtherBottom && bottomRequired && !hasOtherReconstruction)
                        {
                            if (jawInd == 1)
                            {
                                lowerPriority = HighPriority;
                            }
                            else
                            {
                                upperPriority = HighPriority;
                            }
                        }
                    }
                }
            }
            lowerHighPrio = lowerPriority == HighPriority;
            upperHighPrio = upperPriority == HighPriority;
            // With an upper jaw possible, the lower jaw is chosen only if it is possible, is
            // HighPriority and the upper is not. For example, when both are high, upper wins.
            // Without an upper jaw, the lower jaw is chosen whenever it is possible.
            bool result_in_bottom_mode;
            if (isUpperJawProcessOveralPossible)
            {
                //both jaws.
                result_in_bottom_mode = isLowerJawProcessOveralPossible && !upperHighPrio && lowerHighPrio;
            }
            else
            {
                result_in_bottom_mode = isLowerJawProcessOveralPossible;
            }
            if (RunOnLowerJaw != null)
            {
                // An explicit RunOnLowerJaw overrides the computed choice.
                result_in_bottom_mode = (bool)RunOnLowerJaw;
            }
            // The caller's priority becomes the chosen jaw's priority, and only that jaw's teeth
            // are returned.
            priority = result_in_bottom_mode ? lowerPriority : upperPriority;
            GC.KeepAlive(this);
            List<Tooth> finalList;
            if (result_in_bottom_mode)
            {
                finalList = lowerJaw;
            }
            else
            {
                finalList = upperJaw;
            }
            return finalList;
        }

        /// <summary>
        /// Determines whether the model creator mode postpones the bottom of this tooth in the wizard.
        /// </summary>
        public virtual bool? CheckModelCreatorModePostponesThisToothInWizard(Tooth t)
        {
            // Returns true or null and never false, so callers test "!= true". Postponing applies
            // only to mockup-cone teeth in model creator mode with a postpone setting on and model
            // building not ruled out; a ModelBuildingRequired of null counts as possibly required.
            if (t != null && t.Jaw != null)
            {
                if (t.ReconstructionType == ReconstructionType.CustomScannedMockupCone)
                {
                    if (ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilDigitalWaxupModelIsThere ||
                        ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilModelIsThere)
                    {
                        if (ApplicationSettings.ModelCreatorMode)
                        {
                            bool? modelBuildingRequired = t.Jaw.ModelBuildingRequired;
                            if (modelBuildingRequired != false)
                            {
                                // One setting waits for a base bottom, the other waits until none
                                // of base bottom, virtual gingiva and its inner surface exists.
                                if (t[ToothPartType.VirtualWaxupBaseBottom] == null && ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilDigitalWaxupModelIsThere)
                                {
                                    GC.KeepAlive(this);
                                    return true;
                                }
                                if (t[ToothPartType.VirtualWaxupBaseBottom] == null && t[ToothPartType.VirtualGingiva] == null && t[ToothPartType.VirtualGingivaInnerSurface] == null
                                    && ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilModelIsThere)
                                {
                                    GC.KeepAlive(this);
                                    return true;
                                }
                            }
                        }
                    }
                }
                return null;
            }
            GC.KeepAlive(this);
            return null;
        }
        #endregion
    }
}
