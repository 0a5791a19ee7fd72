/*
 * Builds each tooth's pressed overlay part from its input part (reduced, or telescope when
 * allowed) and its anatomic part, along a resolved insertion axis. PrepareAction resets the shared
 * warning store, backs up undo state and runs the update. UpdateActionForTooth does the per-tooth
 * work: it resolves the axis, calls CreateOverPress, stores the result, and adds any error codes
 * to warningMessages under a lock. FinalizeAction then refreshes merge data under a jaw lock and
 * shows the collected warnings. The static UpdateExistingOverpressParts overloads pick out
 * outdated overlay parts with DoesOverpressPartRequireUpdate and rebuild them by running a new
 * processor through PrepareAction and then FinalizeAction.
 */
using DentalBase;
using DentalBaseDotNet;
using static DentalBaseDotNet.ViewerObject;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DentalProcessors
{
    ////////////////////////////////////////////////////////////////////////////
    /////////////////////*****************************************/////////////
    /////////////////////            OverPressProcessor            /////////////
    /////////////////////*****************************************/////////////
    ////////////////////////////////////////////////////////////////////////////
    public partial class OverPressProcessor : DentalHelperLib.IProcessor
    {
        /// <summary>
        /// Maps each error code key to the teeth that produced it. It is null until PrepareAction
        /// creates it, and while null UpdateActionForTooth collects no warnings; writers enter a
        /// Monitor on this dictionary.
        /// </summary>
        private Dictionary<string, ToothList> warningMessages = null;
        /// <summary>
        /// Cleared whenever a new code or a new tooth is recorded, so that
        /// ShowPendingWarningMessages shows the warnings again without needing forceShowAgain.
        /// </summary>
        private bool allWarningMessageShown = false;

        #region parameters
        // display
        public bool AnatomicVisualization = true;
        public double AnatomicVisualizationMaxDistance = 0.3;
        #endregion

        #region Constructor & Co

        /// <summary>
        /// If setup throws, the partly built object is disposed before the exception is rethrown;
        /// module ID 10 matches the dongle check in GetForbiddenReconstructionType.
        /// </summary>
        public OverPressProcessor()
            : base()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.OverPressProcessorControl";
                m_DongleModuleID = 10;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        #region External Functionality
        /// <summary>
        /// Stores the axis where GetOverpressAxisForNextCalculation will read it: through the
        /// tooth's insertion edit interface if it has one, otherwise on the reference part's
        /// AxisOcclusal. Without a reference part the call does nothing. A NaN or infinite vector
        /// means reset, and the computed initial axis is stored in its place.
        /// </summary>
        public void SetOverpressAxisForNextCalculation(DentalData.Tooth t, Vec3 v)
        {
            if (t == null)
                return;
            DentalData.ToothPart refPart = t[DentalData.ToothPartType.ToothPartReference];
            if (refPart == null) // no calculation possible
                return;
            if (v.isNaN_Or_Infinity) // Delete Axis Occlusal
            {
                v = CalculateInitialAxisOverpress(t);
            }
            var editIface = t[DentalData.ToothPartType.Insertion] as InsertionDirectionEditInterface;
            if (editIface == null)
            {
                refPart.AxisOcclusal = v;
            }
            else
            {
                editIface.SetCurrentInsertionDirectionForTooth(t, v);
            }
        }

        /// <summary>
        /// Reads the axis in the same order of sources as the setter. A null tooth yields NaN. A
        /// tooth without a reference part, or a stored value that is NaN or infinite, falls back to
        /// CalculateInitialAxisOverpress.
        /// </summary>
        public Vec3 GetOverpressAxisForNextCalculation(DentalData.Tooth t)
        {
            var result = Vec3.NaN;
            if (t == null)
                return result;

            DentalData.ToothPart refPart = t[DentalData.ToothPartType.ToothPartReference];

            if (refPart == null)
                return CalculateInitialAxisOverpress(t);

            var editIface = t[DentalData.ToothPartType.Insertion] as InsertionDirectionEditInterface;
            if (editIface == null)
            {
                result = refPart.AxisOcclusal;
            }
            else
            {
                result = editIface.GetCurrentInsertionDirectionForTooth(t);
            }
            if (result.isNaN_Or_Infinity)
            {
                result = CalculateInitialAxisOverpress(t);
            }
            return result;
        }

        /// <summary>
        /// Axis priority: a secondary telescope's own occlusal axis if it is finite and non-zero,
        /// otherwise the tooth's telescope axis; without a telescope, the occlusal axis tilted
        /// toward buccal by the fraction parameter.
        /// </summary>
        public Vec3 CalculateInitialAxisOverpress(Tooth t)
        {
            if (t == null) return Vec3.NaN;
            Vec3 result = Vec3.NaN; // is computed

            var tp = t[ToothPartType.TelescopeSecondary];

            if (tp != null)
            {
                if (tp.AxisOcclusal.isNaN_Or_Infinity == false && tp.AxisOcclusal.isZeroVector == false)
                    return tp.AxisOcclusal;

                return t.AxisTelescope;
            }

            var BuccalWeightFraction = t.GetConstructionParam(ConstructionParam.OverpressBucalByOcclusalFraction, false);
            // The fraction is clamped to 0..1; NaN or infinity counts as 0, which leaves the plain
            // occlusal axis.
            if (double.IsNaN(BuccalWeightFraction) || double.IsInfinity(BuccalWeightFraction))
                BuccalWeightFraction = 0;
            else if (BuccalWeightFraction < 0)
                BuccalWeightFraction = 0;
            else if (BuccalWeightFraction > 1)
                BuccalWeightFraction = 1;

            if (BuccalWeightFraction > 0 && (!t.ToothNumberIsMolarOrPremolar
                || t.GetConstructionParam(ConstructionParam.NoOverPressDistalCappingBecauseOff, false) == 0))
            {
                // tilt the axis toward buccal.

                var occlusal = t.AxisOcclusal;
                // Projecting onto the plane normal to the occlusal axis keeps only the buccal
                // component perpendicular to it. With fraction 0.25 the result is
                // normalize(0.75*occlusal + 0.25*buccalDir), so 0 gives occlusal and 1 gives pure
                // buccal.
                var myMysticPlane = new CPlane(occlusal, 0);
                var buccalInclination = myMysticPlane.projectVector(t.AxisBuccal);

                result = buccalInclination.GetNormalized();

                // now use it.

                var p = t.AxisOcclusal * (1.0 - BuccalWeightFraction);

                var o = (result * BuccalWeightFraction) + p;

                result = o.GetNormalized();
            }
            else
            {
                result = t.AxisOcclusal; // no bucco-occlusal influence by the parameters
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Reports the fillet-cut construction parameters: the cut itself, its angle and seat
        /// length with their feature switches, and the vestibular overhang.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(new ConstructionParam[]
            {
                ConstructionParam.ProcOverpressFilletCut,
                ConstructionParam.ProcOverpressFilletCutAngleFeature,
                ConstructionParam.ProcOverpressFilletCutAngle,
                ConstructionParam.ProcOverpressFilletCutSeatLengthFeature,
                ConstructionParam.ProcOverpressFilletCutSeatLength,
                ConstructionParam.ProcOverpressFilletCutVestibularOverhang
            });
        }

        /// <summary>
        /// The warning store is reset before UpdateAction so that only codes from this run are
        /// collected. The undo backup is taken before any part is rebuilt, so the earlier state is
        /// kept.
        /// </summary>
        public override void PrepareAction()
        {
            LogPrepareActionCall();

            warningMessages = new Dictionary<string, ToothList>();
            allWarningMessageShown = false;
            UndoActionStoreBackup(false);
            UpdateAction();
        }

        public override void UpdateAction()
        {
            base.UpdateAction();

            // Refreshes the anatomic display according to the AnatomicVisualization flag after the
            // base update has run.
            UpdateAnatomicVisualization(AnatomicVisualization);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Starts from the reduced-part types and adds Telescope only when telescopes are
            // allowed as overpress input.
            var ret = ToothPartTypeCollection.ReducedParts;
            if (Config.ApplicationSettings.TelescopesAllowOverpress)
            {
                ret.Add(ToothPartType.Telescope);
            }
            return ret;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(new ToothPartType[]
            {
                    ToothPartType.ToothPartReference,
                    ToothPartType.OverPressed,
                    ToothPartType.OverpressPartWO_OccBite,
                    ToothPartType.OverpressPartWO_VestBias
            });
        }

        /// <summary>
        /// If the dongle check for module 10 fails, every reconstruction type is forbidden;
        /// returning null places no restriction.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            if (!Module1.DongleActivatorCheckSyncT(10, 0))
                return ReconstructionTypeCollection.All;
            return null;
        }

        /// <summary>
        /// Returns an empty list when overpress is disabled or copings are turned off. Otherwise
        /// the base selection is returned unchanged, and only the priority may change: when it is
        /// high and a selected tooth without a pontic part sits strictly inside a bridge, priority
        /// drops to 0. Example: in bridge [13,12,11], tooth 12 has index 1, with 1 ≥ 1 and 1 &lt;
        /// 3−1, so a high priority becomes 0 if 12 has no pontic.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (!(Config.ApplicationSettings.OverpressDisabled || Config.ApplicationSettings.NoCopings))
            {
                var tempTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                if (tempTeeth != null && tempTeeth.Count > 0)
                {
                    List<ToothList> tempBridges = ToothSorter.FindBridges(tempTeeth, false);
                    if (tempBridges != null && tempBridges.Count > 0)
                    {
                        if (priority >= HighPriority)
                        {
                            for (int i = 0; i < tempTeeth.Count; i++)
                            {
                                for (int j = 0; j < tempBridges.Count; j++)
                                {
                                    int index = tempBridges[j].IndexOf(tempTeeth[i]);
                                    if ((index >= 1) && (index < tempBridges[j].Count - 1) && (tempTeeth[i][ToothPartType.Pontic] == null))
                                    {
                                        priority = 0;
                                        return tempTeeth;
                                    }
                                }
                            }
                        }
                        return tempTeeth;
                    }
                    else return tempTeeth;
                }
                else return tempTeeth;
            }
            return new List<Tooth>();
        }

        /// <summary>
        /// Three-way result: false rejects the tooth, null accepts it. The tooth is rejected when
        /// the anatomic or input part is missing or is shared by more than one tooth.
        /// </summary>
        public override bool? IsApplicableTooth(DentalData.Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPart anaPart = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
            if (anaPart == null)
            {
                return false;
            }
            if (anaPart.Teeth.Count > 1)
            {
                return false;
            }
            ToothPart partTarget = GetPartForInput(t);
            if (partTarget == null)
            {
                return false;
            }
            if (partTarget.Teeth.Count > 1)
            {
                return false;
            }
            // When design modes are disabled in settings, the per-tooth mode is treated as Default
            // whatever the construction parameter says.
            var constrProcOverpressDesignMode = t.GetConstructionParamAsEnum(ConstructionParam.ProcOverpressDesignMode, OverpressDesignMode.Default);
            if (Config.ApplicationSettings.OverpressDesignModeDisabled)
            {
                constrProcOverpressDesignMode = OverpressDesignMode.Default;
            }
            // Rejection needs all three: no OverpressPart, a reconstruction type outside hybrid,
            // overpress and (when allowed) telescope, and a design mode no higher than Default.
            // Any one of these missing keeps the tooth.
            if ((t[ToothPartType.OverpressPart] == null)
                    && !(ReconstructionTypeCollection.Hybrid.Contains(t.ReconstructionType) || (ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType))
                    || Config.ApplicationSettings.TelescopesAllowOverpress && (ReconstructionTypeCollection.Telescopes.Contains(t.ReconstructionType)))
                    && (constrProcOverpressDesignMode <= OverpressDesignMode.Default))
            {
                return false;
            }
            // High priority only when no overlay has been built yet and either the reconstruction
            // type is overpress or the design mode is Occlusive or above; otherwise priority is 0.
            if ((t[ToothPartType.OverPressed] == null)
                    && (ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType) || (constrProcOverpressDesignMode >= OverpressDesignMode.Occlusive)))
            {
                toothPriority = HighPriority;
            }
            else
            {
                toothPriority = 0;
            }
            return null;
        }

        public override unsafe void UpdateActionForTooth(Tooth t)
        {
            ToothPart partTarget = GetPartForInput(t);
            if (partTarget != null)
            {
                ToothPart partResult = t[ToothPartType.OverPressed];
                float xAxis;
                float yAxis;
                float zAxis;
                ToothPart anaPart;
                // The axis is resolved before any mesh is touched. It is kept as three floats so
                // the telescope override below can replace it.
                var axisOverpress = GetOverpressAxisForNextCalculation(t);

                xAxis = (float)axisOverpress.x;
                yAxis = (float)axisOverpress.y;
                zAxis = (float)axisOverpress.z;

                anaPart = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);

                if (anaPart == null)
                {
                    return;
                }

                // update overpress part
                Vec3 telescopeAxis;
                var theScenePartTarget = partTarget;
                if (partTarget.TriangleCount > 0)
                {
                    // A telescope input with its own valid, non-zero occlusal axis replaces the
                    // resolved axis, so the overlay follows the telescope's direction.
                    if (!partTarget.AxisOcclusal.isNaN_Or_Infinity && !partTarget.AxisOcclusal.isZeroVector
                           && partTarget.PartType == ToothPartType.Telescope) // cope off
                    {
                        telescopeAxis = partTarget.AxisOcclusal;
                        xAxis = (float)telescopeAxis.x;
                        yAxis = (float)telescopeAxis.y;
                        zAxis = (float)telescopeAxis.z;
                    }

                    if (anaPart.TriangleCount > 0)
                    {
                        // The input part is passed through UndoAction, then both the input and the
                        // anatomic meshes are moved with the tooth's current jaw matrix, so that
                        // CreateOverPress sees them in the same placement.
                        this.UndoAction(partTarget);
                        partTarget.ApplyTransformationToMeshUsingJawMatrix(t.CurrentJawTransformation);
                        anaPart.ApplyTransformationToMeshUsingJawMatrix(t.CurrentJawTransformation);

                        // The three illumination blocks are disposed at the end of this block,
                        // also when an exception is thrown.
                        using var refPartIllumination = new IlluminationAcquiration(partTarget, IlluminationAcquirationType.BlockLightning); // for use in deeper calls
                        using var anaPartIllumination = new IlluminationAcquiration(anaPart, IlluminationAcquirationType.BlockLightning);
                        using var resultPartIllumination = new IlluminationAcquiration(partResult, IlluminationAcquirationType.BlockLightning);
                        Module1.avib(partTarget.GetMesh(), 0);
                        List<string> error_codes = new List<string>();
                        var axis = new Vec3(xAxis, yAxis, zAxis); // set new axis of insertion

                        // Three outcomes. A null result removes any existing overlay part. An
                        // empty mesh is disposed and the existing overlay is left unchanged. A
                        // mesh with triangles is stored, and only in this case are the warnings
                        // collected.
                        var overpressPart = CreateOverPress(anaPart, partTarget, axis, error_codes);
                        if (overpressPart == null)
                        {
                            t.RemovePartByType(ToothPartType.OverPressed);
                        }
                        else if (overpressPart.TriangleCount <= 0)
                        {
                            overpressPart.Dispose();
                        }
                        else
                        {
                            // Blank codes are skipped, and a tooth is listed once per code.
                            // Example: codes ["A","A"] for tooth 11 give A → {11}, added once.
                            if (warningMessages != null && error_codes.Count > 0)
                            {
                                Monitor.Enter(warningMessages);
                                try
                                {
                                    foreach (string error_code_key in error_codes)
                                    {
                                        if (string.IsNullOrWhiteSpace(error_code_key))
                                        {
                                            continue;
                                        }

                                        ToothList warningToothIdx;
                                        if (!warningMessages.TryGetValue(error_code_key, out warningToothIdx) || warningToothIdx == null)
                                        {
                                            warningToothIdx = new ToothList();
                                            warningMessages[error_code_key] = warningToothIdx;
                                            allWarningMessageShown = false;
                                        }
                                        if (!warningToothIdx.Contains(t))
                                        {
                                            warningToothIdx.Add(t);
                                            allWarningMessageShown = false;
                                        }
                                    }
                                }
                                finally
                                {
                                    Monitor.Exit(warningMessages);
                                }
                            }

                            // If an overlay part already exists, the new mesh and its merge
                            // sources are copied into it and the temporary part is disposed. The
                            // existing object and its file name are kept. Otherwise the new part
                            // is added to the tooth.
                            string fileName = null;
                            if (partResult != null)
                            {
                                // save for re-set
                                fileName = partResult.FileName;
                                // replace result part with calculated one
                                partResult.CopyMeshFrom(overpressPart);
                                // Update merged parts for later caching
                                partResult.MergedPartSourceToothPartClear();
                                partResult.MergedPartSourceToothPartsAddList(overpressPart.MergedPartSourceToothParts);
                                overpressPart?.Dispose();
                                overpressPart = partResult;
                            }
                            else
                            {
                                t.AddPart(overpressPart);
                            }
                            {
                                // The axis actually used is written to the part and also set as
                                // both the old and the current insertion direction, so the two
                                // compare equal afterwards.
                                var axis_occ = new Vec3(xAxis, yAxis, zAxis);
                                overpressPart.AxisOcclusal = axis_occ;
                                // store merge axis, to make sure not changed if the part is needed afterwards
                                if (t[DentalData.ToothPartType.Insertion] is InsertionDirectionEditInterface insDirEditIfce)
                                {
                                    insDirEditIfce.SetOldInsertionDirectionForTooth(t, new Vec3(xAxis, yAxis, zAxis));
                                    insDirEditIfce.SetCurrentInsertionDirectionForTooth(t, new Vec3(xAxis, yAxis, zAxis));
                                }
                            }
                            // The restored file name decides the merge state: with no name, or the
                            // "uninitialized_string" placeholder, the MergePartsProcessor mark is
                            // cleared and the name is reset to null.
                            overpressPart.SetProcessorsUsed(this.GetType());

                            overpressPart.FileName = fileName;
                            if (string.IsNullOrEmpty(fileName) || fileName == "uninitialized_string")
                            {
                                overpressPart.ClearProcessorsUsed(typeof(MergePartsProcessor)); // The part was never finished.
                                overpressPart.FileName = null;
                            }
                        }
                    }
                    else
                    {
                        // With an empty anatomic mesh, an error is recorded and the method returns
                        // before the scene redraw.
                        ProcessorException.AddError("NoAnatomicPart", t);
                        return;
                    }
                    // The scene is redrawn only after the anatomic mesh check has passed.
                    Module1.avib(theScenePartTarget.GetMesh(), 0);
                    var ascene = GetScene();
                    ascene?.EnforceDrawNow();
                }
                else
                {
                    // With an empty input mesh, an error is recorded and nothing is built or
                    // redrawn.
                    ProcessorException.AddError("NoReducedPart", t);
                    return;
                }
            }
        }

        public override void FinalizeAction()
        {
            // The jaw movement lock is held while merge data is refreshed for every overlay-type
            // part of each applicable tooth. The warnings are then shown with neither clearing nor
            // forcing, so they stay stored.
            using (DentalData.JawMovementLock jawLock = new DentalData.JawMovementLock())
            {
                foreach (var t in this.ApplicableTeeth)
                {
                    foreach (var partOverpress in t.GetAllPartsByType(ToothPartTypeCollection.OverPressed))
                    {
                        UpdateOverpressMergeData(t, partOverpress);
                    }
                }

                ShowPendingWarningMessages(false, false);
            }
        }

        /// <summary>
        /// Rebuilds the overlay parts that need it. When onlyIfUnderlyingPartsChanged is set, parts
        /// whose check returns a definite false are removed from the caller's list. Parts returning
        /// true or null (no merge source data) are kept.
        /// </summary>
        public static void UpdateExistingOverpressParts(List<ToothPart> teeth, [MarshalAs(UnmanagedType.U1)] bool onlyIfUnderlyingPartsChanged)
        {
            if ((teeth == null) || (teeth.Count == 0))
                return;

            int i;

            if (onlyIfUnderlyingPartsChanged)
            {
                for (i = 0; i < teeth.Count; i++)
                {
                    var haveChanges = DoesOverpressPartRequireUpdate(teeth[i]);
                    if ((haveChanges.HasValue == true) && (haveChanges.Value == false))
                    {
                        // Stepping i back after RemoveAt keeps the next element from being
                        // skipped. Example: for [a,b] with a up to date, a is removed at 0, i
                        // becomes −1, the loop increments it to 0, and b is checked.
                        teeth.RemoveAt(i);
                        i = i - 1;
                    }
                }
                if (teeth.Count == 0)
                {
                    return;
                }
            }

            // Overlay parts are reduced to their distinct owning teeth, and only teeth that still
            // have an OverPressed part are rebuilt.
            List<Tooth> teethList = new List<Tooth>();
            foreach (var tp in teeth)
            {
                foreach (var t in tp.Teeth)
                {
                    if (!teethList.Contains(t))
                    {
                        teethList.Add(t);
                    }
                }
            }
            if ((teethList != null) && (teethList.Count > 0))
            {
                List<Tooth> teethListActive = new List<Tooth>();
                foreach (var t in teethList)
                {
                    if (t[ToothPartType.OverPressed] != null)
                    {
                        teethListActive.Add(t);
                    }
                }
                if (teethListActive.Count > 0)
                {
                    // A new processor, disposed afterwards, runs PrepareAction (which rebuilds
                    // through UpdateAction) and then FinalizeAction, with the hourglass shown
                    // throughout.
                    using (var hg = new HourGlassHolder())
                    {
                        using (var processor = new OverPressProcessor())
                        {
                            processor.Teeth = teethListActive;
                            processor.PrepareAction();
                            processor.FinalizeAction();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects each tooth's OverPressed part, skipping teeth without one, and hands the list
        /// to the part-based overload. An empty collection does nothing.
        /// </summary>
        public static void UpdateExistingOverpressParts(List<Tooth> teeth, [MarshalAs(UnmanagedType.U1)] bool onlyIfUnderlyingPartsChanged)
        {
            if ((teeth == null) || (teeth.Count == 0))
                return;

            List<ToothPart> teethAccessories = new List<ToothPart>();

            foreach (Tooth t in teeth)
            {
                var accessorryPart = t[ToothPartType.OverPressed];
                if (accessorryPart != null)
                {
                    teethAccessories.Add(accessorryPart);
                }
            }

            if (teethAccessories.Count > 0)
            {
                UpdateExistingOverpressParts(teethAccessories, onlyIfUnderlyingPartsChanged);
            }
        }

        /// <summary>
        /// Three-way result. false: nothing to update, or a null part. true: rebuild needed. null:
        /// no merge source data to judge by. A disposed overlay always needs a rebuild.
        /// </summary>
        public static bool? DoesOverpressPartRequireUpdate(ToothPart overpressPart)
        {
            if (overpressPart == null)
                return false;

            if (overpressPart.IsDisposedViewerObject)
                return true;

            if ((overpressPart.MergedPartSourceToothParts != null) && (overpressPart.MergedPartSourceToothParts.Count > 0))
            {
                int i;
                string oldString;

                bool haveMergedPart = false;
                int numAccesible = 0;
                foreach (var tpA in overpressPart.MergedPartSourceToothParts)
                {
                    if (tpA.IsDisposedViewerObject)
                    {
                        return true;
                    }
                    haveMergedPart |= ToothPartTypeCollection.MergedParts.Contains(tpA.PartType);
                    numAccesible++;
                }
                // A mismatch between the enumerated sources and the count that includes disposed
                // elements means that a source has gone, so a rebuild is needed.
                if (numAccesible != overpressPart.MergedPartSourceToothPartCountIncludingDisposedElements)
                {
                    return true;
                }
                if (((haveMergedPart == false) && (overpressPart.Tooth != null)))
                {
                    // Create Overpress Part has found no elements to merge with,but
                    // Create Merged Part is updated after Create Overpress part.
                    // -> Update overpress part, if there are unmerged merge parts on tooth.

                    var tempPartsC = overpressPart.Tooth.GetPartsOfTypes(ToothPartTypeCollection.MergedParts);
                    // A rebuild is needed only if one of the tooth's merged parts was edited by
                    // FreeformMergedProcessor; untouched merged parts do not force one.
                    if (tempPartsC.Count > 0)
                    {
                        bool FreeFormModified = false;
                        foreach (var tpMergeC in tempPartsC)
                        {
                            if (tpMergeC.GetProcessorsUsedCount(typeof(FreeformMergedProcessor)) > 0)
                            {
                                FreeFormModified = true;
                                break;
                            }
                        }
                        if (FreeFormModified == true)
                        {
                            return true;
                        }
                    }
                }
                // Each source is compared with the hash string stored under its position in the
                // list: the second source is checked against the key ending in "_1". A missing
                // string or a differing geometry-and-matrix hash means a rebuild is needed.
                i = 0;
                foreach (var tempD in overpressPart.MergedPartSourceToothParts)
                {
                    var tempJ = i;
                    i++;
                    oldString = overpressPart.GetMeshData_String("Overpress_MergedSourcePartMatrixGeometryHashString_" + tempJ);
                    if (String.IsNullOrEmpty(oldString))
                    {
                        return true;
                    }
                    var newH = tempD.GetMeshGeometryHashWithMatrix(false);
                    if (!String.Equals(oldString, newH.GenerateNormalizedStringForSimplifiedHashComparision()))
                    {
                        return true;
                    }
                }
                return false;
            }
            return null;
        }

        /// <summary>
        /// Does nothing when no warnings are stored, or when all of them were already shown and
        /// forceShowAgain is false. The stored warnings are cleared only when clearAfterShow is
        /// set.
        /// </summary>
        public void ShowPendingWarningMessages([MarshalAs(UnmanagedType.U1)] bool clearAfterShow, [MarshalAs(UnmanagedType.U1)] bool forceShowAgain)
        {
            if ((warningMessages != null) && (warningMessages.Count > 0))
            {
                if (forceShowAgain || !(allWarningMessageShown))
                {
                    string titleMessage;
                    byte stringOverlayWarningAsOverlayFlag;

                    titleMessage = "DentalProcessors.OverPressProcessor.Title";
                    foreach (var _errID in warningMessages.Keys)
                    {
                        var ids = warningMessages[_errID];
                        if (forceShowAgain || !(allWarningMessageShown))
                            stringOverlayWarningAsOverlayFlag = 1;
                        else
                            stringOverlayWarningAsOverlayFlag = 0;

                        // Each error code is used as the translation format key, filled with the
                        // display tooth numbers, and shown as a warning.
                        SolverenNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat(_errID, ids.ToothNumbersForDisplay(true)), titleMessage, MessageBoxImage.Warning, Convert.ToBoolean(stringOverlayWarningAsOverlayFlag));
                        // The session event has the form code(teeth), using the file-name form of
                        // the tooth numbers; for example, code "X" becomes "X(" + numbers + ")".
                        string tempError = _errID + "(";
                        string tempError1, tempError2, tempError3;
                        tempError1 = ids.ToothNumbersForFileNames(true);
                        tempError2 = ")";
                        tempError3 = tempError + tempError1 + tempError2;
                        DentalConfig.ErrorReporting.AddSessionEvent(tempError3);
                    }

                    allWarningMessageShown = true;

                    if (clearAfterShow)
                    {
                        warningMessages.Clear();
                    }
                }
            }
        }
        #endregion
    }
}
