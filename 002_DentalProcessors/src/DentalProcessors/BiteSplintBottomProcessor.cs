/*
 * Builds the bottom part of a bite splint for one jaw and shows undercuts on it.
 * GetApplicableTeeth picks the upper or lower jaw, either from RunOnLowerJaw or from which jaw has
 * bite-splint teeth and a higher priority. GetApplicableTeeth and GetForbiddenParts each first run
 * a licence check once, with its state kept in static fields. UpdateBiteSplint runs
 * AsyncUpdateBiteSplint on a worker thread watched by an AsyncOperationWatchDog. Cancel and
 * FinalizeAction join that thread, and FinalizeAction must do so before the visualization helper
 * is destroyed. InsertionAxis reads and writes the per-tooth insertion axis, and changing it
 * discards existing bottoms so they must be rebuilt.
 */
#pragma warning disable 1591

namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    using DentalBase;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalHelperLib;


    public partial class BiteSplintBottomProcessor : IProcessor, IOnViewerFreeformDeformationHandlerManaged
    {
        #region private definitions

        UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// Worker thread started by UpdateBiteSplint; Cancel and FinalizeAction join it while
        /// IsRunning is true.
        /// </summary>
        Thread? m_Thread;

        /// <summary>
        /// UpdateBiteSplint disposes the previous watchdog and replaces it on every run. Cancel
        /// asks it to stop the worker, then disposes it and sets it to null.
        /// </summary>
        AsyncOperationWatchDog? m_WatchDog;

        /// <summary>
        /// Declared volatile so that a read on any thread sees the latest write. UpdateBiteSplint
        /// sets it to true before the worker starts, and Cancel sets it back to false.
        /// </summary>
        volatile bool m_IsRunning;

        /// <summary>
        /// Cleared when a run starts, when Cancel stops one, and when InsertionAxis changes, so an
        /// existing bottom no longer counts as a result.
        /// </summary>
        volatile bool m_IsSuccess;

        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe OnViewerFreeformDeformationHandlerNative* m_BiteSplintVisualizeHelper = null;

        /// <summary>
        /// BiteSplintVisualizationHelper.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe IMesh* m_UndercutVisualizationHelperMesh = null;

        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe PointSearch* m_JawScanPointSearch = null;

        [SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate")]
        unsafe IMesh* m_ScanMesh = null;

        /// <summary>
        /// Texture slot for the undercut overlay; HideUndercuts overrides and then removes this
        /// slot on every input part.
        /// </summary>
        const int UnderCutTexId = 2;

        /// <summary>
        /// null lets GetApplicableTeeth choose the jaw itself; true or false forces the lower or
        /// upper jaw.
        /// </summary>
        bool? m_RunOnLowerJaw = null;

        /// <summary>
        /// Shared by every instance: 0 means not yet checked, 1 means checking or failed, and 2
        /// means passed. It is set to 1 before the check runs, so after a failure every later call
        /// returns the restricted result for the rest of the process.
        /// </summary>
        static int s_ForbiddenPartsLicenseState;

        /// <summary>
        /// Uses the same three-state scheme as s_ForbiddenPartsLicenseState but is kept separately
        /// for GetApplicableTeeth, so each method runs its own check once.
        /// </summary>
        static int s_ApplicableTeethLicenseState;
        #endregion

        public unsafe BiteSplintBottomProcessor()
        {
            // If any setup step throws, the base object is disposed before the exception is
            // rethrown.
            try
            {
                ControlTypeName = null;
                ControlTypeName = "DentalProcessorControls.BiteSplintBottomProcessorControl";
                m_WatchDog = null;

                MultithreadAction = false;
                JawMovementAllowed = true;

                m_IsRunning = false;
                m_UndercutVisualizationHelperMesh = null;
                m_JawScanPointSearch = null;
                m_ScanMesh = null;
                m_DongleModuleID = 15;
                m_RunOnLowerJaw = null;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Managed disposal only releases native resources; Dispose(true) calls this before
        /// disposing the base.
        /// </summary>
        void DisposeManagedResources()
        {
            ReleaseNativeResources();
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Only the first call runs the check. On failure, every part type is reported as
            // forbidden; after a pass, only VKFSperrZaehne is forbidden.
            if (s_ForbiddenPartsLicenseState == 0)
            {
                s_ForbiddenPartsLicenseState = 1;
                if (!Module1.DongleActivatorCheckSyncT(15, 0))
                {
                    Module1.ReportDongleCheckFailure();
                    return ToothPartTypeCollection.All;
                }
                s_ForbiddenPartsLicenseState = 2;
            }
            else if (s_ForbiddenPartsLicenseState == 1)
                return ToothPartTypeCollection.All;
            return new ToothPartTypeCollection(ToothPartType.VKFSperrZaehne);
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetInputParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        /// <inheritdoc />
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BiteSplintBottom);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.VKFSperrZaehne, ToothPartType.JawMarker, ToothPartType.Marker);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
                ConstructionParam.UserUndercutThickness,
                ConstructionParam.UserUndercutThicknessAtLabial,
                ConstructionParam.InsertAreaExtensionUp,
                ConstructionParam.BiteSplintWallThickness,
                ConstructionParam.MinBottomThickness,
                ConstructionParam.MaximumUndercutThickness,
                ConstructionParam.ShowMarkerForMinThickness);
        }

        /// <inheritdoc />
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A failed or still-pending check returns an empty list, so no tooth is applicable.
            if (s_ApplicableTeethLicenseState == 0)
            {
                s_ApplicableTeethLicenseState = 1;
                if (!Module1.DongleActivatorCheckSyncT(15, 0))
                {
                    Module1.ReportDongleCheckFailure();
                    return new List<Tooth>();
                }
                s_ApplicableTeethLicenseState = 2;
            }
            else if (s_ApplicableTeethLicenseState == 1)
                return new List<Tooth>();
            // Each jaw is scored from the same starting priority, so the two results can be
            // compared.
            var upperPriority = priority;
            var lowerPriority = priority;
            var upperJawTeeth = GetApplicableTeethForJaw(true, tryTeeth, ref upperPriority);
            var lowerJawTeeth = GetApplicableTeethForJaw(false, tryTeeth, ref lowerPriority);
            bool runOnLowerJaw;
            // Example with no forced jaw: if both jaws have teeth, the upper priority is not
            // HighPriority and the lower one is, the lower jaw wins. If both or neither are
            // HighPriority, the upper jaw wins. With teeth on one jaw only, that jaw is used; with
            // none, the empty upper result is returned.
            if (RunOnLowerJaw != null)
                runOnLowerJaw = RunOnLowerJaw.Value;
            else
            {
                var lowerJawRequired = lowerJawTeeth.Count > 0;
                var upperJawRequired = upperJawTeeth.Count > 0;
                var lowerJawHighPriority = lowerPriority == IProcessor.HighPriority;
                var upperJawHighPriority = upperPriority == IProcessor.HighPriority;
                if (upperJawRequired)
                {
                    if (lowerJawRequired && !upperJawHighPriority && lowerJawHighPriority)
                        runOnLowerJaw = true;
                    else
                        runOnLowerJaw = false;
                }
                else
                {
                    if (lowerJawRequired)
                        runOnLowerJaw = true;
                    else
                        runOnLowerJaw = false;
                }
            }
            // The caller's priority takes the chosen jaw's value, so it matches the teeth
            // returned.
            priority = runOnLowerJaw ? lowerPriority : upperPriority;
            return runOnLowerJaw ? lowerJawTeeth : upperJawTeeth;
        }

        /// <summary>
        /// Keeps the applicable teeth whose reconstruction type is any bite-splint type, the top
        /// included; InsertionAxis reads and writes through this list.
        /// </summary>
        public List<Tooth> GetApplicableBiteSplintTeeth()
        {
            var list = new List<Tooth>();
            foreach (var tooth in ApplicableTeeth)
            {
                if (ReconstructionTypeCollection.BiteSplints.Contains(tooth.ReconstructionType))
                {
                    list.Add(tooth);
                }
            }
            return list;
        }

        public List<Tooth> GetApplicableTeethForJaw(bool upperOrLower, List<Tooth> tryTeeth, ref int priority)
        {
            // GetApplicableTeeth passes true here for the upper jaw and false for the lower.
            var ret = base.GetApplicableTeeth(ToothList.GetLowerOrUpperTeeth(tryTeeth, upperOrLower), ref priority);
            foreach (var tooth in ret)
            {
                // The whole base result is returned as soon as one tooth is a bite splint other
                // than BiteSplintTop; otherwise the jaw gets an empty list.
                if (ReconstructionTypeCollection.BiteSplints.Contains(tooth.ReconstructionType) &&
                    tooth.ReconstructionType != ReconstructionType.BiteSplintTop)
                {
                    // A positive priority drops to 0 when any returned tooth has no part of the
                    // first modified type, BiteSplintBottom.
                    if (priority > 0)
                    {
                        var modifiedPart = GetModifiedParts()[0];
                        foreach (var t in ret)
                        {
                            if (t[modifiedPart] == null)
                            {
                                priority = 0;
                                break;
                            }
                        }
                    }
                    return ret;
                }
            }
            return new List<Tooth>();
        }

        public void UpdateBiteSplint()
        {
            {
                var old = m_WatchDog;
                if (old != null)
                {
                    old.Dispose();
                }
            }

            m_WatchDog = new AsyncOperationWatchDog
            {
                MainStepCount = 17
            };
            // The flags are set before the thread starts, so IsRunning is already true when this
            // method returns. The processor itself is passed as the thread argument.
            m_IsRunning = true;
            m_IsSuccess = false;
            m_Thread = new Thread(AsyncUpdateBiteSplint)
            {
                Name = "BiteSplintBottomProcessor"
            };
            m_Thread.Start(this);
        }

        public void Cancel()
        {
            // Does nothing when no run is active. Otherwise it requests cancellation, blocks until
            // the worker ends, then drops the watchdog and clears both flags.
            if (IsRunning)
            {
                if (m_Thread != null)
                {
                    // The watchdog is expected whenever a thread exists, because UpdateBiteSplint
                    // creates both together.
                    m_WatchDog!.CancelAsync();
                    m_Thread.Join();
                }
                {
                    var old = m_WatchDog;
                    if (old != null)
                    {
                        old.Dispose();
                        m_WatchDog = null;
                    }
                }
                m_IsRunning = false;
                m_IsSuccess = false;
            }
        }

        public override void FinalizeAction()
        {
            // Waits for a running worker to finish rather than cancelling it.
            if (IsRunning)
            {
                m_Thread!.Join();
            }

            //Pay attention to terminate active threads before calling, this Suppress undefined behavior
            DestroyVisualizationHelper();
            base.FinalizeAction();
        }

        public override void MarkProcessorUsed()
        {
            // Mark bottom as processed
            foreach (var tpModified in ApplicableTeeth[0].GetPartsOfTypes(GetModifiedParts()))
            {
                // Only ApplicableTeeth[0] is visited, so the list must hold at least one tooth.
                // Its parts of the modified types are tagged with this processor's type.
                tpModified.SetProcessorsUsed(GetType());
            }
        }

        public void HideUndercuts()
        {
            // For each part from GetAllPartsForInput(false), the undercut slot first gets a
            // material override and then loses its texture.
            foreach (var part in GetAllPartsForInput(false))
            {
                part.SetMaterialOverrideForTextures(UnderCutTexId, true);
                part.RemoveTexture(UnderCutTexId);
            }
        }

        public void SetInsertionDirectionFromView()
        {
            // The negated view direction points from the scene toward the viewer. Assigning it
            // through InsertionAxis discards stale bottoms when the axis changes, and
            // ShowUndercuts then redraws.
            InsertionAxis = -GetScene().ViewDirection;
            ShowUndercuts();
        }

        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        public unsafe void VisualizeUndercutsOnBottom()
        {
            // Skipped until the undercut helper mesh exists. Each BiteSplintBottom part is then
            // refreshed in full, with a null vertex list and a count of 0.
            if (m_UndercutVisualizationHelperMesh != null)
            {
                foreach (var part in GetAllPartsToModify(false))
                {
                    if (part.PartType == ToothPartType.BiteSplintBottom)
                        VisualizeUndercutsOnBottom(part, null, 0);
                }
            }
        }

        public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            // The viewer object is cast to ToothPart, so only tooth parts may raise this event;
            // just the deformed vertices are passed on.
            var tp = (ToothPart)viewerObject;
            VisualizeUndercutsOnBottom(tp, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        public static ToothPart? GetOrCreateMinThicknessMarker(ToothPart bottom)
        {
            // Returns null for a missing bottom, a bottom with no teeth, or an empty mesh.
            if (bottom != null)
            {
                if (bottom.Teeth.Count > 0)
                {
                    if (bottom.TriangleCount > 0)
                    {
                        // An existing Marker on the first tooth is reused rather than created
                        // again.
                        var ret = bottom.Teeth[0][ToothPartType.Marker];
                        if (ret != null)
                        {
                            return ret;
                        }
                        // The jaw matrix is applied to the bottom mesh before the marker is built
                        // from it. The thickness passed in is the combined
                        // MaximumUndercutThickness of the bottom's teeth, and the ! means that
                        // value is expected to be present.
                        bottom.ApplyTransformationToMeshUsingJawMatrix();
                        var minThickness = (double)IProcessor.GetCombinedParameterForTeeth(bottom.Teeth, ConstructionParam.MaximumUndercutThickness)!;
                        return CreateMinThicknessMarker((float)minThickness, bottom);
                    }
                }
            }
            return null;
        }

        public static ToothPart? GetBiteSplintBottom(ToothPart biteSplintTopOrBiteSplint)
        {
            if (biteSplintTopOrBiteSplint != null)
            {
                // Teeth are searched in order, and the first BiteSplintBottom found is returned.
                foreach (var tooth in biteSplintTopOrBiteSplint.Teeth)
                {
                    var bottom = tooth[ToothPartType.BiteSplintBottom];
                    if (bottom != null)
                    {
                        return bottom;
                    }
                }
            }
            return null;
        }

        #region public properties

        public UndoRedoControlInformation UndoRedoControlInformation
        {
            get
            {
                return m_UndoRedoControlInformation;
            }
            set
            {
                m_UndoRedoControlInformation = value;
            }
        }

        /// <summary>
        /// Null before the first run and after Cancel.
        /// </summary>
        public AsyncOperationWatchDog? WatchDog
        {
            get
            {
                return m_WatchDog;
            }
        }

        public bool IsRunning
        {
            get
            {
                return m_IsRunning;
            }
        }

        public bool IsSuccess
        {
            get
            {
                return m_IsSuccess;
            }
        }
        public Vec3 InsertionAxis
        {
            get
            {
                // If every bite-splint tooth stores the same nonzero axis, that axis is returned
                // as stored, without normalizing. Otherwise the valid axes are summed and
                // normalized; for example, (1,0,0) and (0,1,0) give about (0.707,0.707,0).
                Vec3 axis = new();
                Vec3 average;
                Vec3? ret = null;
                foreach (var t in GetApplicableBiteSplintTeeth())
                {
                    average = t.AxisInsertion;
                    if (average.isZeroVector == false && average.isNaN_Or_Infinity == false)
                        axis += average;
                    if (ret == null)
                    {
                        ret = average;
                    }
                    else
                    {
                        // Once two teeth differ, ret becomes Zero and stays Zero, so the
                        // shared-axis shortcut is skipped.
                        if (ret.Value != (Vec3)average)
                        {
                            ret = Vec3.Zero;
                        }
                    }
                }
                if (ret != null && ret.Value.isZeroVector == false)
                    return (Vec3)ret;

                if (axis.isZeroVector == false && axis.isNaN_Or_Infinity == false)
                    axis.Normalize();
                // If the summed axes cancel, e.g. (0,0,1) and (0,0,-1), or there are no
                // bite-splint teeth, the normalized sum of the input parts' occlusal axes is used
                // instead.
                if (axis.isZeroVector == true || axis.isNaN_Or_Infinity == true)
                {
                    Vec3 zero = new(0, 0, 0);
                    axis = (Vec3)zero;
                    foreach (var t in GetAllPartsForInput(false))
                    {
                        average = t.AxisOcclusal;
                        if (average.isNaN_Or_Infinity == false && average.isZeroVector == false)
                            axis += average;
                    }
                    axis = axis.GetNormalized();
                }
                // The last fallback is +Z, used when even the occlusal axes give nothing usable.
                if (axis.isZeroVector == true || axis.isNaN_Or_Infinity == true)
                {
                    Vec3 defaultAxis = new(0, 0, 1);
                    axis = (Vec3)defaultAxis;
                }
                return (Vec3)axis;
            }

            set
            {
                // Only teeth whose axis differs are written. If any tooth changed, the success
                // flag is cleared and every applicable bite-splint tooth loses its
                // BiteSplintBottom, so the bottom must be built again.
                var bForceUpdate = false;
                foreach (var tooth in GetApplicableBiteSplintTeeth())
                {
                    if (tooth.AxisInsertion != value)
                    {
                        tooth.AxisInsertion = value;
                        bForceUpdate = true;
                    }
                }
                if (bForceUpdate == true)
                {
                    m_IsSuccess = false;
                    foreach (var tooth in GetApplicableBiteSplintTeeth())
                    {
                        tooth.RemovePartByType(ToothPartType.BiteSplintBottom);
                    }
                }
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
                // The cached applicable teeth are flushed so the forced jaw takes effect on the
                // next query, unless caching is disabled.
                m_RunOnLowerJaw = value;
                if (DisableApplicableTeethCaching == false)
                {
                    ApplicableTeethFlushCache();
                }
            }
        }
        #endregion

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, DisposeManagedResources runs, and base.Dispose(true) still
            // follows in the finally despite the return. The finalizer path releases native
            // resources and then calls base.Dispose(false), so native resources are released on
            // both paths.
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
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
}
