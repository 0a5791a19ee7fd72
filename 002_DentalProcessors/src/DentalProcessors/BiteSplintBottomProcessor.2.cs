/*
 * Prepares the bottom part of a bite splint on one jaw and shows undercuts against an insertion
 * axis. GetApplicableTeeth chooses the upper or lower jaw and gates the result on a module check.
 * UpdateBiteSplint runs the construction on a worker thread, tracked by a watchdog and two
 * volatile flags. Cancel and FinalizeAction join that thread before the state is reset or the
 * helpers are destroyed. The insertion axis is stored on each bite-splint tooth. Changing it
 * clears success and deletes existing BiteSplintBottom parts, since the undercut material depends
 * on the axis. Native mesh and search pointers are kept as fields and released on both dispose
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using System.Linq;
using AlphaFS = Alphaleonis.Win32.Filesystem;
using System.Media;
using System.Runtime.CompilerServices;
using System.Threading;
using DentalHelperLib;
using DentalData;
using DentalServices;
using System.CodeDom;

//<DontObfuscate>
namespace DentalProcessors
{
    public partial class BiteSplintBottomProcessor : DentalHelperLib.IProcessor, IOnViewerFreeformDeformationHandlerManaged
    {
        #region static methods

        /// <summary>
        /// Returns the marker already on the first tooth of the bottom part, if there is one.
        /// Otherwise it applies the jaw matrix to the bottom mesh and creates a marker from the
        /// teeth's combined MaterialThickness. It returns null when the bottom is null or has no
        /// teeth.
        /// </summary>
        public static DentalData.ToothPart GetOrCreateMinThicknessMarker(ToothPart bottom)
        {
            if (bottom != null && bottom.Teeth.Count > 0)
            {
                var marker = bottom.Teeth[0][ToothPartType.BiteSplintMinThicknessMarker];
                if (marker != null)
                    return marker;

                bottom.ApplyTransformationToMeshUsingJawMatrix();
                double value = DentalHelperLib.IProcessor.GetCombinedParameterForTeeth(bottom.Teeth, ConstructionParam.MaterialThickness).Value;

                return CreateMinThicknessMarker((float)value, bottom);
            }

            return null;
        }

        /// <summary>
        /// Returns the BiteSplintBottom of the first tooth, in order, that has one. It returns null
        /// when none has one or the input is null.
        /// </summary>
        public static DentalData.ToothPart GetBiteSplintBottom(DentalData.ToothPart biteSplintTopOrBiteSplint)
        {
            if (biteSplintTopOrBiteSplint == null)
                return null;

            foreach (var t in biteSplintTopOrBiteSplint.Teeth)
            {
                DentalData.ToothPart bottom = t[ToothPartType.BiteSplintBottom];
                if (bottom != null)
                    return bottom;
            }

            return null;
        }
        #endregion

        #region fields

        private UndoRedoControlInformation m_UndoRedoControlInformation = null;

        /// <summary>
        /// The worker started by UpdateBiteSplint. It is joined by Cancel and FinalizeAction.
        /// </summary>
        private Thread m_Thread;
        private DentalBaseDotNet.AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// Volatile because these flags are written by the worker thread and read from other
        /// threads.
        /// </summary>
        private volatile bool m_IsRunning;
        private volatile bool m_IsSuccess;
        
        /// <summary>
        /// Raw native pointers. The constructor sets them to null, and ReleaseNativeResources
        /// releases them on both dispose paths.
        /// </summary>
        private unsafe DentalBase.IMesh* m_UndercutVisualizationHelperMesh;
        private unsafe DentalBase.PointSearch* m_JawScanPointSearch;
        private unsafe OnViewerFreeformDeformationHandlerNative* m_BiteSplintVisualizeHelper;
        private unsafe DentalBase.IMesh* m_ScanMesh; //=jaw scan

        /// <summary>
        /// Texture slot that holds the undercut visualization, used by HideUndercuts.
        /// </summary>
        const int UnderCutTexId = 2;

        /// <summary>
        /// null means the jaw has not been chosen, so GetApplicableTeeth picks one itself.
        /// </summary>
        private bool? m_RunOnLowerJaw = null;
        


        #endregion
        #region properties
       public UndoRedoControlInformation UndoRedoControlInformation
        {
            get { return m_UndoRedoControlInformation; }
            set { m_UndoRedoControlInformation = value; }
        }
        public DentalBaseDotNet.AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this.m_WatchDog;
            }
        }
        public bool IsRunning
        {
            get
            {
                return this.m_IsRunning;
            }
        }
        public bool IsSuccess
        {
            get
            {
                return this.m_IsSuccess;
            }
        }

        public DentalBaseDotNet.Vec3 InsertionAxis
        {
            get
            {
                // The axes are only summed when valid. Every axis, zero or not, takes part in the
                // "all identical" comparison.
                DentalBaseDotNet.Vec3 sum = new DentalBaseDotNet.Vec3();

                DentalBaseDotNet.Vec3 axisInsertion;
                DentalBaseDotNet.Vec3? identical = null;
                List<Tooth> bsteeth = this.GetApplicableBiteSplintTeeth();
                foreach (var t in bsteeth)
                {
                    axisInsertion = t.AxisInsertion;
                    if (axisInsertion.isZeroVector == false && axisInsertion.isNaN_Or_Infinity == false)
                        sum += axisInsertion;

                    if (identical == null)
                        identical = axisInsertion;
                    else
                    {
                        // Any difference locks identical at Zero. Example: axes (1,0,0) and
                        // (0,1,0) give Zero here, then a sum of (1,1,0), which normalizes to about
                        // (0.707,0.707,0).
                        if (identical.Value != axisInsertion)
                            identical = DentalBaseDotNet.Vec3.Zero;
                    }
                }

                //all the same?
                if (identical != null && identical.Value.isZeroVector == false)
                    return identical.Value;

                if (sum.isZeroVector == false && sum.isNaN_Or_Infinity == false)
                    sum.Normalize();

                
                // With no bite-splint teeth, or only invalid axes, the axis falls back to the
                // averaged occlusal axes of the input parts.
                if (sum.isZeroVector == true || sum.isNaN_Or_Infinity == true)
                {
                    //compute insertion axis from occlusal vectors of existing parts
                    DentalBaseDotNet.Vec3 axis = new DentalBaseDotNet.Vec3(0, 0, 0);
                    sum = axis;
                    foreach (var p in GetAllPartsForInput(false))
                    {
                        DentalBaseDotNet.Vec3 tempVector = p.AxisOcclusal;

                        if (tempVector.isNaN_Or_Infinity == false && tempVector.isZeroVector == false)
                            sum += tempVector;

                    }

                    sum = sum.GetNormalized();
                }

                if (sum.isZeroVector == true || sum.isNaN_Or_Infinity == true)
                {
                    //if it is still not valid, use the Z axis
                    DentalBaseDotNet.Vec3 axis = new DentalBaseDotNet.Vec3(0, 0, 1);
                    sum = axis;
                }

                return sum;
            }
            set
            {
                // changed is set only if at least one tooth actually held a different axis, so
                // assigning the current value keeps the existing bottoms.
                bool changed = false;
                foreach (var t in this.GetApplicableBiteSplintTeeth())
                    if (t.AxisInsertion != value)
                    {
                        t.AxisInsertion = value;
                        changed = true;
                    }

                if (changed == true)
                {
                    //insertion axis info is also contained in the undercut visualization material --> update it
                    m_IsSuccess = false;
                    foreach (var t in this.GetApplicableBiteSplintTeeth())
                        t.RemovePartByType(ToothPartType.BiteSplintBottom);
                }

            }
        }

        public bool? RunOnLowerJaw
        {
            get
            {
                return m_RunOnLowerJaw;
            }

            // Flushing the cache makes the next GetApplicableTeeth call pick the jaw again using
            // the new value.
            set
            {
                m_RunOnLowerJaw = value;
                if (!DisableApplicableTeethCaching)
                {
                    this.ApplicableTeethFlushCache();
                }
            }
        }

        #endregion

        #region constructor/destructor

        public unsafe BiteSplintBottomProcessor()
        {
            bool ok = false;
            try
            {
                this.ControlTypeName = null;
                // The first assignment to null is immediately overwritten by the control type
                // name.
                this.ControlTypeName = "DentalProcessorControls.BiteSplintBottomProcessorControl";

                m_WatchDog = null;

                this.MultithreadAction = false;
                this.JawMovementAllowed = true;
                m_IsRunning = false;

                this.m_UndercutVisualizationHelperMesh = null;
                this.m_JawScanPointSearch = null;
                this.m_ScanMesh = null;

                this.m_DongleModuleID = 15;

                m_RunOnLowerJaw = null;

                ok = true;
            }
            finally
            {
                if (ok == false)
                    base.Dispose(true);
            }
        }

        private void DisposeManagedResources()
        {
            ReleaseNativeResources();
        }

        /// <summary>
        /// Both paths release the native pointers first. The finally block makes the base dispose
        /// run even if that release throws.
        /// </summary>
        protected override unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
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
                    this.ReleaseNativeResources();
                }

                finally
                {
                    base.Dispose(false);
                }

            }
        }

        #endregion

        #region public methods

        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            // A three-state gate: 0 means not yet checked, 1 means checking or failed, 2 means
            // passed. If the check fails, the value stays 1, and this and every later call forbid
            // all part types.
            if (Module1.mvf == 0)
            {
                Module1.mvf = 1;
                if (Module1.DongleActivatorCheckSyncT(15, 0) == false)
                {
                    Module1.anit();
                    var result = DentalData.ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                Module1.mvf = 2;
            }
            else if (Module1.mvf == 1)
            {
                var result = DentalData.ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            GC.KeepAlive(this);
            // After the gate passes, only Internal is forbidden.
            return new DentalData.ToothPartTypeCollection(new DentalData.ToothPartType[]{
          DentalData.ToothPartType.Internal});
        }


        /// <summary>
        /// The input is the jaw scan data.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            var result = DentalData.ToothPartTypeCollection.ScanDataOfJaw;
            // GC.KeepAlive holds this instance reachable until the call returns. This matters
            // because finalization releases its native pointers.
            GC.KeepAlive(this);
            return result;
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new DentalData.ToothPartTypeCollection(new DentalData.ToothPartType[]{
         DentalData.ToothPartType.BiteSplintBottom,
         DentalData.ToothPartType.Internal,
         DentalData.ToothPartType.ConstructionLine,
         DentalData.ToothPartType.BiteSplintMinThicknessMarker});
        }

        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new DentalData.ConstructionParamCollection(new DentalData.ConstructionParam[]{
         DentalData.ConstructionParam.BiteSplintMinThickness,
         DentalData.ConstructionParam.BiteSplintOffsetEnd,
         DentalData.ConstructionParam.BiteSplintOffsetStart,
         DentalData.ConstructionParam.CenterRingDistance,
         DentalData.ConstructionParam.FrontRingDistance,
         DentalData.ConstructionParam.MaterialThickness,
         DentalData.ConstructionParam.UndercutOffsetFrontFreeform});
        }

        /// <summary>
        /// Get Applicable Teeth for top/bottom bite splints
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The same gate pattern as in GetForbiddenParts, on a separate state field. A failed
            // check yields an empty list.
            if (Module1.gvi == 0)
            {
                Module1.gvi = 1;
                if (Module1.DongleActivatorCheckSyncT(15, 0) == false)
                {
                    Module1.anit();
                    var result = new List<Tooth>();
                    GC.KeepAlive(this);
                    return result;
                }
                Module1.gvi = 2;
            }
            else if (Module1.gvi == 1)
            {
                return new List<Tooth>();
            }

            // Each jaw starts from the caller's priority, and each jaw query may change its own
            // copy through ref.
            int tempInt = priority;

            int pLower = tempInt;
            int pUpper = tempInt;

            List<Tooth> thisUpper = this.GetApplicableTeethForJaw(true, tryTeeth, ref pUpper);
            List<Tooth> thisLower = this.GetApplicableTeethForJaw(false, tryTeeth, ref pLower);
            //select one that is applicable, with highest priority

            bool lower;

            if (m_RunOnLowerJaw != null)
            {
                Nullable<bool> z = m_RunOnLowerJaw;
                lower = z.Value;
            }
            else
            {
                //unset - use something default
                bool upper_has_any = (thisUpper.Count > 0);
                bool lower_has_any = (thisLower.Count > 0);

                bool upper_has_high = (pUpper == HighPriority);
                bool lower_has_high = (pLower == HighPriority);

                // The lower jaw is chosen only if it has teeth and either the upper has none, or
                // the lower is high priority while the upper is not. Example: both jaws have teeth
                // and both are high priority, so the upper jaw wins.
                if (lower_has_any && (upper_has_any == false || (lower_has_high == true && upper_has_high == false)))
                {
                    lower = true;
                }
                else lower = false;
            }

            if (lower)
            {
                priority = pLower;
                return thisLower;
            }
            else
            {
                priority = pUpper;
                return thisUpper;
            }




        }

        public List<Tooth> GetApplicableBiteSplintTeeth()
        {
            List<Tooth> result = new List<Tooth>();

            // Keeps only applicable teeth whose reconstruction type is a bite splint.
            foreach (var t in this.ApplicableTeeth)
            {

                if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) == true)
                    result.Add(t);
            }
            GC.KeepAlive(this);
            return result;
        }

        public List<Tooth> GetApplicableTeethForJaw(bool upperOrLower, List<Tooth> tryTeeth, ref int priority)
        {
            // Returns the whole base-filtered list for one jaw when at least one tooth in it is a
            // non-Flipper bite splint. Otherwise it returns an empty list.
            List<Tooth> retB = base.GetApplicableTeeth(ToothList.GetLowerOrUpperTeeth(tryTeeth, upperOrLower), ref priority);

            foreach (var t in retB)
            {
                if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) == true
                    && t.ReconstructionType != ReconstructionType.Flipper
                    )
                {
                    // A positive priority drops to 0 once any tooth on the jaw already has a
                    // BiteSplintBottom. This relies on BiteSplintBottom staying first in
                    // GetModifiedParts.
                    if (priority > 0)
                    {
                        ToothPartType mods = this.GetModifiedParts()[0]; // will be BiteSplint

                        //if not modified - tooth is more important to work on
                        foreach (var o in retB)
                        {
                            if (o[mods] != null)
                            {
                                priority = 0;
                                break;
                            }
                        }
                    }

                    GC.KeepAlive(this);
                    return retB;
                }
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public void UpdateBiteSplint()
        {
            // A new watchdog replaces any earlier one. Its main step count sets how progress is
            // split for this run.
            if (m_WatchDog != null)
                m_WatchDog.Dispose();
            m_WatchDog = new DentalBaseDotNet.AsyncOperationWatchDog();
            m_WatchDog.MainStepCount = 17;
           
            m_IsRunning = true;
            m_IsSuccess = false;

            Thread newThread = new Thread(AsyncUpdateBiteSplint);
            m_Thread = newThread;
            m_Thread.Name = "BiteSplintBottomProcessor";
            // The processor is passed as the thread argument. IsRunning is true before the thread
            // starts, so a caller can poll it right away.
            m_Thread.Start(this);
        }

        public void Cancel()
        {
            if (this.IsRunning)
            {
                //wait until it has finished
                if (m_Thread != null)
                {
                    // Cancellation is requested before Join, so the wait only lasts until the
                    // worker notices the request.
                    this.m_WatchDog.CancelAsync();
                    m_Thread.Join();
                }
                if (this.m_WatchDog != null)
                {
                    this.m_WatchDog.Dispose();
                    this.m_WatchDog = null;
                }

                this.m_IsRunning = false;
                this.m_IsSuccess = false;
            }
        }

        public override void FinalizeAction()
        {
            // The worker is awaited before the visualization helper is destroyed, so it is not
            // torn down while still in use.
            if (this.IsRunning)
                m_Thread.Join(); //wait for the thread to finish

            DestroyVisualizationHelper();


            base.FinalizeAction();

        }



        /// <summary>
        /// Marks constructed pars as 'used by this processor'
        /// </summary>
        public override void MarkProcessorUsed()
        {
            // This expects at least one applicable tooth. Only the first tooth's parts of the
            // modified types are marked.
            Tooth first = this.ApplicableTeeth[0];
            ToothPartTypeCollection pars = GetModifiedParts();

            foreach (var t in first.GetPartsOfTypes(pars))
            {
                t.SetProcessorsUsed(GetType());
            }

            GC.KeepAlive(this);
        }
        #endregion

        #region undercuts

        public void HideUndercuts()
        {
            // For each input part, the material override is set on the undercut slot and that
            // texture is removed.
            foreach (DentalData.ToothPart p in this.GetAllPartsForInput(false))
            {
                p.SetMaterialOverrideForTextures(UnderCutTexId, true);
                p.RemoveTexture(UnderCutTexId);
            }
            GC.KeepAlive(this);
        }
        public void SetInsertionDirectionFromView()
        {
            // The view direction is negated, so the axis points toward the viewer. The setter
            // clears existing bottoms only if the axis actually changes.
            DentalBaseDotNet.Vec3 viewDir = -((DentalBaseDotNet.Viewer)this.GetScene()).ViewDirection;
            this.InsertionAxis = viewDir;

            ShowUndercuts();
        }
        public unsafe void VisualizeUndercutsOnBottom()
        {
            // Nothing happens until the helper mesh exists. Each BiteSplintBottom is then
            // visualized with no deformed vertex list.
            if (m_UndercutVisualizationHelperMesh != null)
                foreach (DentalData.ToothPart op in this.GetAllPartsToModify(false))
                {
                    if (op.PartType == ToothPartType.BiteSplintBottom)
                        VisualizeUndercutsOnBottom(op, null, 0);
                }
        }
        #endregion

        #region interface IOnViewerFreeformDeformationHandlerManaged
        public unsafe virtual void OnViewerFreeformDeformation(DentalBaseDotNet.ViewerObject viewerObject, DentalBase.CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            // Forwards the deformed vertices to the same overload used by
            // VisualizeUndercutsOnBottom. The viewer object is cast to ToothPart.
            VisualizeUndercutsOnBottom((DentalData.ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        #endregion



    }
}
//</DontObfuscate>
