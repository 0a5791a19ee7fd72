/*
 * Handles margin lines on an abutment top scan. It produces the ptAbutmentTopCrownSubstructure
 * part and builds an estimated substructure surface to search on. The surface comes from the
 * abutment top scan design mesh, cut to a box around the abutment top. Setting CurrentTooth does
 * three things in order: it stores an undo backup, runs RestoreMarginLine, then removes any
 * existing top crown substructure. RestoreMarginLine rebuilds the estimated surface through
 * GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface and holds it in
 * GeneratedAbutmentTopCrownEstimatedSubstructureSurface; SearchPart returns that surface while it
 * has triangles. FinalizeActionForTooth records the input part as a merge source and, when the
 * tooth owns a bottom crown substructure, reruns a temporary CrownBottomProcessor. The held
 * surface is disposed in FinalizeAction, before each regeneration and on Dispose, and
 * ApplicationSettings rescan workflow flags gate both applicability and auto-accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;

using DentalData;
using static DentalData.Config;

using DentalHelperLib;

namespace DentalProcessors
{
    public partial class AbutmentSubstructureScanMarginProcessor : PreparationMarginProcessor
    {
        /// <summary>
        /// Reconstruction types this processor refuses. The static constructor fills it once and
        /// GetForbiddenReconstructionType returns it.
        /// </summary>
        public static ReconstructionTypeCollection ForbiddenRecos;

        /// <summary>
        /// Estimated substructure surface from the last RestoreMarginLine, or null. It is the same
        /// object that the generator found on the tooth or added to it. ReleaseGeneratedSurface,
        /// FinalizeAction and RestoreMarginLine dispose it and set it to null.
        /// </summary>
        public ToothPart GeneratedAbutmentTopCrownEstimatedSubstructureSurface;

        /// <summary>
        /// Declares the top crown substructure as the only modified part and turns off
        /// multithreaded action. If any step throws, the finally block calls the base Dispose(true)
        /// before the exception leaves the constructor.
        /// </summary>
        public AbutmentSubstructureScanMarginProcessor()
        {
            GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;

            bool initSuccessful = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.AbutmentSubstructureScanMarginProcessorControl";
                m_ModifiedParts.Clear();
                m_ModifiedParts.Add(ToothPartType.ptAbutmentTopCrownSubstructure);
                m_DongleModuleID = 0;
                MultithreadAction = false;

                initSuccessful = true;
            }
            finally
            {
                if (!initSuccessful) base.Dispose(true);
            }
        }

        static AbutmentSubstructureScanMarginProcessor()
        {
            // The result is the listed types joined with every type in
            // ReconstructionTypeCollection.Inlays.
            ForbiddenRecos = new ReconstructionTypeCollection(
                    ReconstructionType.rtInlay,
                    ReconstructionType.rtOnlay,
                    ReconstructionType.rtVeneer,
                    ReconstructionType.rtUnknownCrown,
                    ReconstructionType.rtNoCrown,
                    ReconstructionType.rtUnknown,
                    ReconstructionType.rtTelescopeCrown,
                    ReconstructionType.rtLongTempMaxi,
                    ReconstructionType.rtLongTemp3
            ).Join(ReconstructionTypeCollection.Inlays);
        }

        /// <summary>
        /// Always returns null, so clicked positions never yield a guessed initial margin here.
        /// </summary>
        public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
        {
            return null;
        }

        /// <summary>
        /// Managed cleanup for Dispose(true); its only work is releasing the generated surface.
        /// </summary>
        private void DisposeManaged()
        {
            ReleaseGeneratedSurface();
        }

        /// <summary>
        /// Disposes the held surface and clears the field, so a second call finds null and does
        /// nothing.
        /// </summary>
        private void ReleaseGeneratedSurface()
        {
            ToothPart tp = this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
            if (tp != null)
            {
                tp.Dispose();
                this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface = (ToothPart)null;
            }
        }

        /// <summary>
        /// The generated part type is the same for every tooth.
        /// </summary>
        public override ToothPartType DetermineGenerateToothPartType(Tooth t)
        {
            return ToothPartType.ptAbutmentTopCrownSubstructure;
        }

        /// <summary>
        /// Only the abutment top scan is required. The die scan appears among the inputs in
        /// GetInputParts but is not required.
        /// </summary>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ptAbutmentTopScanStlData);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection tootPart = new ToothPartTypeCollection(ToothPartType.ptDieScanStlData, ToothPartType.ptAbutmentTopScanStlData);
            // GC.KeepAlive keeps this processor reachable until the result is built; the same call
            // recurs throughout the class.
            GC.KeepAlive(this);
            return tootPart;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ptAbutmentTopCrownSubstructure);
        }

        /// <summary>
        /// Side-effect parts. These include the bottom crown substructure, which
        /// FinalizeActionForTooth rebuilds through a CrownBottomProcessor told to readapt models.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(
                ToothPartType.ptModelAll,
                ToothPartType.ptModelLower,
                ToothPartType.ptModelUpper,
                ToothPartType.ptAbutmentBottomCrownSubstructure,
                ToothPartType.ptWaxUp);
        }

        public override Tooth CurrentTooth
        {
            get => this._CurrentTooth;

            // The backup is taken first, so it captures the tooth before the restore and the
            // removal. Setting null only stores the field.
            set
            {
                this._CurrentTooth = value;

                if (value != null)
                {
                    this.UndoActionStoreBackup(false);
                    this.RestoreMarginLine();
                    // The old substructure is removed after the restore. RestoreMarginLine above
                    // therefore still sees it and takes the base path rather than the
                    // cervical-border path.
                    this._CurrentTooth.RemovePartByType((ToothPartTypeCollection)ToothPartType.ptAbutmentTopCrownSubstructure);
                }


                GC.KeepAlive(this);
            }
        }

        public override ToothPart SearchPart
        {
            // Prefers the held estimated surface when a tooth is selected and the surface has
            // triangles; otherwise it falls back to the base search part. RestoreMarginLine
            // compares against this by reference to decide whether to show the surface.
            get
            {
                if (this.CurrentTooth != null)
                {
                    ToothPart grisSubPart = this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
                    if (grisSubPart != null && grisSubPart.TriangleCount > 0)
                    {
                        GC.KeepAlive(this);
                        return this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
                    }
                }
                return base.SearchPart;
            }
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Builds a new collection from the shared static set and returns that.
            ToothPartTypeCollection tootPart = new ToothPartTypeCollection();
            tootPart.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances);

            GC.KeepAlive(this);
            return tootPart;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return AbutmentSubstructureScanMarginProcessor.ForbiddenRecos;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType(Tooth t)
        {
            // The tooth is ignored; the result equals the parameterless overload.
            return this.GetRequiredReconstructionType();
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            ReconstructionTypeCollection recoType = ReconstructionTypeCollection.TeethWithReconstructions;
            GC.KeepAlive(this);
            return recoType;
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return null;
        }

        /// <summary>
        /// Does nothing unless ApplicableTeeth holds at least one tooth. It uses CurrentTooth when
        /// that tooth is applicable and the first applicable tooth otherwise. It then replaces the
        /// held surface and restores the margin, either from the abutment's cervical border or
        /// through the base class.
        /// </summary>
        public override void RestoreMarginLine()
        {
            if (this.ApplicableTeeth != null && this.ApplicableTeeth.Count > 0)
            {
                Tooth t;
                if (this.CurrentTooth != null && ApplicableTeeth.Contains(CurrentTooth)) t = this.CurrentTooth;
                else t = this.ApplicableTeeth[0];

                ToothPart grisSubPart = this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
                if (grisSubPart != null)
                {
                    // The old surface is disposed before the new one is fetched or built.
                    this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface.Dispose();
                    this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;
                }

                // A null watchdog means generation here cannot be cancelled. The result is an
                // existing non-empty estimated part on the tooth, a newly built one, or null.
                GeneratedAbutmentTopCrownEstimatedSubstructureSurface = GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface(t, this.GetPartForInput(t), null);

                try
                {
                    // The cervical-border path runs only when the tooth has no substructure, there
                    // is no margin yet, and fewer than 2 points are drawn. Every other case goes to
                    // the base restore.
                    if (t[ToothPartType.ptAbutmentTopCrownSubstructure] == null)
                    {
                        if (this.m_PreparationMargin == null || this.m_PreparationMargin.PointCount <= 0)
                        {
                            if (m_DrawInterfaceFreeClosed == null || m_DrawInterfaceFreeClosed.PointCount < 2)
                            {
                                ToothPart partAbutmentTop = this.GetPartForInput(t);

                                // With no input part nothing is restored, but the finally block
                                // below still runs.
                                if (partAbutmentTop == null) return;

                                // Builds a margin from the abutment top's cervical border against
                                // SearchPart, which is the new estimated surface whenever it has
                                // triangles.
                                MeshCurveObjectDotNet newMargin = RestoreMarginLineFromCervicalBorder(partAbutmentTop, this.SearchPart);

                                // A null result leaves the current margin as it is, and the base
                                // restore is still skipped.
                                if (newMargin != null)
                                {
                                    MeshCurveObjectDotNet oldMargin = m_PreparationMargin;
                                    if (oldMargin != null) oldMargin.Dispose();

                                    //Transfer the ownership of newMargin to m_PreparationMargin
                                    m_PreparationMargin = newMargin;
                                }
                                return;
                            }
                        }
                    }

                    base.RestoreMarginLine();
                    GC.KeepAlive(this);
                    return;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns. If the held
                    // surface is the current search part, it is added to the viewer, made visible
                    // and coloured by its part type.
                    ToothPart tp = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
                    if (tp != null)
                    {
                        ToothPart partTop = tp;

                        if (ReferenceEquals(SearchPart, partTop))
                        {
                            GeneratedAbutmentTopCrownEstimatedSubstructureSurface.IsAddedToViewer = true;
                            GeneratedAbutmentTopCrownEstimatedSubstructureSurface.Visible = true;
                            GeneratedAbutmentTopCrownEstimatedSubstructureSurface.SetColorAndOpacityByType();
                        }
                    }
                }
            }

            GC.KeepAlive(this);
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // With the rescan workflow switched off, no tooth qualifies.
            if (ApplicationSettings.AbutmentRescanWorkflowSupported == false)
            {
                bool? applicable = (bool?)false;
                GC.KeepAlive(this);
                return applicable;
            }


            // Possible outcomes: false for a missing or empty input part, a missing abutment top
            // scan, or a missing abutment top scan design; null otherwise. toothPriority becomes 0
            // when a top crown substructure exists. That check comes before the design-scan check,
            // so the priority can change even when false is returned.
            ToothPart tpInput = this.GetPartForInput(t);
            if (tpInput != null && tpInput.TriangleCount > 0)
            {
                if (t[ToothPartType.ptAbutmentTopScanStlData] == null)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (t[ToothPartType.ptAbutmentTopCrownSubstructure] != null)
                {
                    toothPriority = 0;
                }

                if (t[ToothPartType.ptAbutmentTopScanDesignStlData] == null)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                GC.KeepAlive(this);
                return null;
            }

            GC.KeepAlive(this);
            return false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // With the workflow off, it returns an empty list without calling the base. Otherwise
            // it returns the base result unchanged, whether null, empty or filled.
            if (ApplicationSettings.AbutmentRescanWorkflowSupported == false)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                return applicableTeeth;
            }

            GC.KeepAlive(this);
            return applicableTeeth;
        }

        public override void PrepareAction()
        {
            // Logs the call, clears the processor exception state, then stores an undo backup
            // before anything changes.
            this.LogPrepareActionCall();
            base.ProcessorExceptionReset();
            this.UndoActionStoreBackup(false);
        }

        public override void FinalizeAction()
        {
            // The held surface is disposed and cleared before the base finalises.
            ToothPart tp = this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
            if (tp != null)
            {
                tp.Dispose();
                this.GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;
            }

            base.FinalizeAction();
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // A null tooth is ignored.
            if (t != null)
            {
                // The top part is the generated type. If it has triangles, the abutment top input
                // is added as a merge source, and the Contains check keeps it from being added
                // twice. An empty or missing top part is removed from the tooth instead.
                ToothPart tpTop = t[DetermineGenerateToothPartType(t)];
                ToothPart tpBottom = t[ToothPartType.ptAbutmentBottomCrownSubstructure];
                if (tpTop != null && tpTop.TriangleCount > 0)
                {
                    ToothPart tpAbutmentTop = GetPartForInput(t);
                    if (tpAbutmentTop != null && tpTop.MergedPartSourceToothParts.Contains(tpAbutmentTop) == false) tpTop.MergedPartSourceToothPartAdd(tpAbutmentTop);
                }
                else
                {
                    //Remove -> We don't know if it was there before.
                    t.RemovePartByType(this.DetermineGenerateToothPartType(t));
                }

                // A bottom crown substructure owned by this tooth is rebuilt by a temporary
                // CrownBottomProcessor, and the base finalisation is skipped. One owned by another
                // tooth ends the method with neither step. Without a bottom part, the base
                // finalisation runs.
                if (tpBottom != null)
                {
                    if (object.ReferenceEquals(tpBottom.Tooth, t) == false)
                    {
                        GC.KeepAlive(this);
                        return;
                    }

                    CrownBottomProcessor cbp = new CrownBottomProcessor();

                    bool initSuccessful = false;
                    try
                    {
                        // The temporary processor stores no backups and works on all teeth of the
                        // bottom part. It is set to readapt models and force minimum thickness
                        // markers when it finalises.
                        cbp.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                        cbp.Teeth = tpBottom.Teeth;

                        cbp.m_FinalizeActionCallsReadaptModels = true;
                        cbp.m_FinalizeActionForceCreateMinThicknessMarkers = true;

                        // Runs the processor's whole action cycle in order: prepare, update,
                        // finalize.
                        cbp.PrepareAction();

                        cbp.UpdateAction();

                        cbp.FinalizeAction();

                        initSuccessful = true;
                    }
                    finally
                    {
                        if (!initSuccessful) cbp.Dispose();
                    }

                    cbp.Dispose();
                }
                else
                {
                    base.FinalizeActionForTooth(t);
                }
            }
        }

        public override Vec3 GetAxisInsertionForTooth(Tooth t)
        {
            // Fallback order: first the top crown substructure axis, then the abutment top input
            // axis, then the tooth axis. Either part's axis is skipped when it has a NaN or
            // infinite component. The tooth axis is returned unchecked, and zero part axes are not
            // skipped here.
            ToothPart tps = t[ToothPartType.ptAbutmentTopCrownSubstructure];
            if (tps != null)
            {
                if (tps.AxisOcclusal.isNaN_Or_Infinity == false && tps.AxisOcclusal.isInfinity == false)
                {
                    Vec3 v = tps.AxisOcclusal;
                    GC.KeepAlive(this);
                    return v;
                }
            }

            ToothPart tpAbutmentTop = this.GetPartForInput(t);
            if (tpAbutmentTop != null)
            {
                if (tpAbutmentTop.AxisOcclusal.isNaN_Or_Infinity == false && tpAbutmentTop.AxisOcclusal.isInfinity == false)
                {
                    Vec3 v = tpAbutmentTop.AxisOcclusal;
                    GC.KeepAlive(this);
                    return v;
                }
            }

            {
                Vec3 v = t.AxisOcclusal;
                GC.KeepAlive(this);
                return v;
            }
        }

        public override void SetAxisInsertionForTooth(Tooth t, Vec3 a)
        {
            // Writes only to an existing top crown substructure. A NaN, infinite or zero vector is
            // ignored without any signal.
            ToothPart tp = t[ToothPartType.ptAbutmentTopCrownSubstructure];
            if (tp == null)
            {
                GC.KeepAlive(this);
                return;
            }

            if (a.isNaN_Or_Infinity == false && a.isZeroVector == false)
            {
                tp.AxisOcclusal = a;
                GC.KeepAlive(this);
                return;
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }


        public override bool IsAxisInsertionDefinedForTooth(Tooth t)
        {
            // True only when the axis from the fallback chain is finite and non-zero. For example,
            // a zero tooth axis at the end of the chain gives false.
            Vec3 v = this.GetAxisInsertionForTooth(t);
            if (v.isNaN_Or_Infinity == false && v.isZeroVector == false)
            {
                return true;
            }

            GC.KeepAlive(this);
            return false;
        }

        public override bool? AllowAutoAcceptImportedMargin(Tooth t)
        {
            // With the setting off, auto-accept is refused. With it on, the result is true unless
            // SearchPart is null, or SearchPart is the estimated surface and fails the distance
            // test below.
            if (ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt == false)
            {
                GC.KeepAlive(this);
                return false;
            }


            ToothPart stlDataPart = SearchPart;
            if (stlDataPart == null) return false;
            if (stlDataPart.PartType == ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface && ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt)
            {
                double fThreshold = ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold;

                // A NaN or negative threshold refuses auto-accept outright.
                if (double.IsNaN(fThreshold) || fThreshold < 0)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                else
                {
                    double fMaxProjectionDistance;

                    // The per-tooth key, suffixed with the tooth number, is read first, then the
                    // general key. If neither holds a value, float.MaxValue is used, which refuses
                    // unless the threshold is at least that large. Example: threshold 0.2 with a
                    // stored distance of 0.15 gives true, while 0.2 gives false.
                    fMaxProjectionDistance = stlDataPart.GetMeshData_Double("AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance_" + t.ToothNumber) ?? double.NaN;
                    if (double.IsNaN(fMaxProjectionDistance))
                    {
                        fMaxProjectionDistance = stlDataPart.GetMeshData_Double("AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance") ?? double.NaN;
                    }

                    if (double.IsNaN(fMaxProjectionDistance))
                    {
                        fMaxProjectionDistance = float.MaxValue;
                    }

                    if (fMaxProjectionDistance >= ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the tooth's existing estimated surface if it has triangles, and removes an empty
        /// one first. Otherwise it cuts an abutment top scan design mesh to a box around the
        /// abutment top, optionally cuts out screw channels and closes holes, then adds the result
        /// to the tooth and returns it. Null comes back for a null tooth or input, no design part,
        /// an empty cut or a pending watchdog cancellation.
        /// </summary>
        public static ToothPart GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface(Tooth t, ToothPart tpAbutmentTop, AsyncOperationWatchDog wd)
        {
            ToothPart tp = null;
            if (t != null && tpAbutmentTop != null)
            {
                ToothPart tpAbutmentTopCrownEstimatedSubstructureSurface = t[ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface];
                if (tpAbutmentTopCrownEstimatedSubstructureSurface != null)
                {
                    if (tpAbutmentTopCrownEstimatedSubstructureSurface.TriangleCount == 0)
                    {
                        tpAbutmentTopCrownEstimatedSubstructureSurface.RemovePart();
                        tpAbutmentTopCrownEstimatedSubstructureSurface = null;
                    }
                    else
                    {
                        tp = tpAbutmentTopCrownEstimatedSubstructureSurface;
                    }
                }

                if (tpAbutmentTopCrownEstimatedSubstructureSurface == null)
                {
                    Vec3 occlusalAxis = tpAbutmentTop.AxisOcclusal;
                    // A NaN, infinite or zero abutment axis is replaced by the tooth axis.
                    if (occlusalAxis.isNaN_Or_Infinity || occlusalAxis.isZeroVector) occlusalAxis = t.AxisOcclusal;

                    if (wd != null)
                    {
                        if (wd.CancellationPending)
                        {
                            if (tp != null) tp.Dispose();
                            return null;
                        }
                    }

                    // The box is the abutment top's bounding box oriented to the occlusal axis,
                    // enlarged by GetExtendedAxisLengthOffset. Every candidate design mesh is cut
                    // with this same box.
                    OBox3 tpabutCutBox = tpAbutmentTop.GetBoundingBoxO_XY(occlusalAxis);
                    List<ToothPart> tpAbutmentScanDesignPartsForScrewChannel = t.GetAllPartsByType(ToothPartType.ptAbutmentTopScanDesignStlData);

                    OBox3 cutbox = tpabutCutBox.GetExtendedAxisLengthOffset(1.0, 1.0, 5.0);

                    ToothPart cutPart = null;

                    // A single design part is used directly. With several, each is measured by the
                    // volume left after cutting, and the largest wins. Example: volumes 0, 3.2 and
                    // 1.1 select index 1. If no part keeps positive volume, maxAt stays 0 and the
                    // first part is used.
                    if (tpAbutmentScanDesignPartsForScrewChannel.Count == 1)
                    {
                        cutPart = tpAbutmentScanDesignPartsForScrewChannel[0];
                    }
                    else if (tpAbutmentScanDesignPartsForScrewChannel.Count > 1)
                    {
                        double maxV = 0.0;
                        int maxAt = 0;

                        for (int n = 0; n < tpAbutmentScanDesignPartsForScrewChannel.Count; ++n)
                        {
                            // A temporary copy is cut, so the candidate design part itself is left
                            // untouched. It is kept out of the viewer and out of serialization,
                            // and disposed after each iteration.
                            ToothPart grisabutCutData = new ToothPart(ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface, tpAbutmentTop.Scene);
                            grisabutCutData.MatrixToWorld = tpAbutmentScanDesignPartsForScrewChannel[n].MatrixToWorld;
                            grisabutCutData.IsAddedToViewer = false;

                            grisabutCutData.CopyMeshFrom(tpAbutmentScanDesignPartsForScrewChannel[n]);
                            grisabutCutData.SerializationDisabled = true;

                            grisabutCutData.ApplyTransformationToMesh();

                            MeshFactoryDotNet.CutMeshByBox(grisabutCutData, cutbox, true);

                            if (grisabutCutData.TriangleCount > 0)
                            {
                                double v2 = grisabutCutData.CalculateVolume(false);
                                if(v2 > maxV)
                                {
                                    maxAt = n;
                                    maxV = v2;
                                }
                            }

                            grisabutCutData.Dispose();
                        }

                        cutPart = tpAbutmentScanDesignPartsForScrewChannel[maxAt];
                    }

                    // cutPart is null only when the tooth has no design part, in which case tp
                    // stays null.
                    if (cutPart != null)
                    {
                        // Unlike the temporary copies, this applies the jaw matrix transformation
                        // to the chosen design part's own mesh before copying.
                        cutPart.ApplyTransformationToMeshUsingJawMatrix();

                        ToothPart tpabutSubstructura = new ToothPart(ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface, tpAbutmentTop.Scene);
                        tpabutSubstructura.MatrixToWorld = cutPart.MatrixToWorld;
                        tpabutSubstructura.IsAddedToViewer = false;

                        tpabutSubstructura.CopyMeshFrom(cutPart);
                        tpabutSubstructura.SerializationDisabled = true;

                        tpabutSubstructura.ApplyTransformationToMesh();

                        MeshFactoryDotNet.CutMeshByBox(tpabutSubstructura, cutbox, true);

                        // An empty cut yields no surface; the temporary part is disposed.
                        if (tpabutSubstructura.TriangleCount == 0)
                        {
                            tpabutSubstructura.Dispose();
                            tp = null;
                        }
                        else
                        {
                            if (wd != null)
                            {
                                if (wd.CancellationPending)
                                {
                                    if (tpabutSubstructura != null) tpabutSubstructura.Dispose();
                                    return null;
                                }
                            }


                            // The screw channel cut-out runs only when the offset setting is not
                            // NaN. It scans teeth on the same jaw side as t: upper teeth when t is
                            // upper.
                            if (double.IsNaN(ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCutOutScrewChannelOffset) == false)
                            {
                                List<Tooth> antagonists = t.IsUpper == true ? t.Jaw.UpperTeeth : t.Jaw.LowerTeeth;
                                foreach (Tooth antagonist in antagonists)
                                {
                                    ToothPart tpantHole = antagonist[ToothPartType.ptAbutmentBottomCrownSubstructureScrewHole];
                                    // Only non-empty bottom screw holes whose bounding box
                                    // intersects the new surface's box are used. Their mesh gets
                                    // the jaw matrix applied before the channel is cut out of the
                                    // surface.
                                    if (tpantHole != null && tpantHole.TriangleCount > 0)
                                    {
                                        OBox3 antCrownBox = tpantHole.BoundingBoxO;
                                        OBox3 substructBox = tpabutSubstructura.BoundingBoxO;
                                        if (antCrownBox.Intersect(substructBox))
                                        {
                                            tpantHole.ApplyTransformationToMeshUsingJawMatrix();

                                            // The (double)(float) casts round the offset to float
                                            // precision.
                                            AbutmentBottomProcessor.CutOutScrewChannel(antagonist, tpantHole, tpabutSubstructura, FeatureLabel.None, null, false, (double)(float)ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCutOutScrewChannelOffset, wd);
                                        }
                                    }
                                }
                            }

                            // Cancellation is checked again after the cut-outs, which pass the
                            // same watchdog.
                            if (wd != null)
                            {
                                if (wd.CancellationPending)
                                {
                                    if (tpabutSubstructura != null) tpabutSubstructura.Dispose();
                                    return null;
                                }
                            }

                            // Holes are closed only for a positive, non-NaN length setting, passed
                            // on as a float.
                            if(double.IsNaN(ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength) == false && ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength > 0.0)
                            {
                                tpabutSubstructura.CloseHoles(FeatureLabel.None, FeatureLabel.None, CloseHoleType.chtAll, FeatureLabel.GUM, (float)ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength);
                            }

                            // From here the surface is shown in the viewer and belongs to the
                            // tooth's parts, and the caller gets the same reference.
                            tpabutSubstructura.IsAddedToViewer = true;
                            t.AddPart(tpabutSubstructura);
                            tp = tpabutSubstructura;
                        }
                    }
                }
            }

            return tp;
        }

        protected override void Dispose(bool disposing)
        {
            // Both paths release the generated surface, then dispose the base. The finally block
            // makes the base dispose run even if the release throws.
            if (disposing)
            {
                try
                {
                    DisposeManaged();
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
                    ReleaseGeneratedSurface();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
