/*
 * Freeform processor for the gingiva emergence profile around implants. It decides which teeth
 * qualify, restores feature labels and post-processes when the action is finalized, and offers
 * static helpers that gather cut parameters and track which merged part may carry a freeformed
 * profile. A tooth qualifies only when the global setting is on and its gingiva part is not marked
 * with zero or fewer freeformable vertices. FinalizeActionForTooth writes the mesh flag
 * "FreeformEmergenceProfileProcessorChangedSomething" after real changes. The merged-part helpers
 * later read that same flag to decide whether, and where, a freeform result survived merging.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalServices;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace DentalProcessors
{
    public partial class FreeformEmergenceProfileProcessor : FreeformProcessor
    {
        /// <summary>
        /// Filled by CollectRequiredPartsAndParametersForCut. profileHeight and supportRadiusLevels
        /// are level counts taken from abutment mesh data, or 0 or 1 from construction parameters
        /// when the mesh data has no value.
        /// </summary>
        public class CutParameters
        {
            public ToothPart gingiva;

            public int profileHeight;

            public int supportRadiusLevels;

            public Vec3 implantAxis;
        }

        /// <summary>
        /// Static feature labels per part, which FinalizeActionForTooth restores when it finds an
        /// entry for the part.
        /// </summary>
        private readonly Dictionary<ToothPart, FeatureLabel> staticFeatureBackup = new Dictionary<ToothPart, FeatureLabel>();

        private FeatureLabel _notEmergenceProfileFeatureLabel = FeatureLabel.NonAdjustableEntity;

        private unsafe RestrictFreeformEmergence* _restrictFreeformEmergence = null;

        private bool _isPrepared = false;

        public unsafe FreeformEmergenceProfileProcessor()
        {
        }

        /// <summary>
        /// With the global switch off, no tooth applies, whatever the base class would say.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (Config.ApplicationSettings.FreeformEmergenceProfile == false)
            {
                return new List<Tooth>();
            }

            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        /// <summary>
        /// Returns false to reject a tooth and null to leave the decision to the base checks. A
        /// missing count is treated as 1, so only an explicit value of 0 or less rejects. For
        /// example, null gives 1 and passes, while 0 fails.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPart gingiva = t.GetPartByType(ToothPartType.Gingiva);
            if (gingiva == null)
            {
                return false;
            }

            int? freeformableVertexNumber = gingiva.GetMeshData_Int("FreeformableEmergenceProfile");
            if ((freeformableVertexNumber ?? 1) <= 0)
            {
                return false;
            }

            // Visible, NotForModification are checked in base
            return null;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Gingiva);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Abutment is listed as well because post-processing may thicken it.
            return new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.GingivaWithPreventedFreeforming, ToothPartType.Abutment);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Merged parts and the support plane block this processor.
            return ToothPartTypeCollection.MergedParts.Join(ToothPartType.SupportPlane);
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // The part returned by GetPartToModify is the one finalized here.
            ToothPart implant = GetPartToModify(t);
            if (implant != null && !implant.IsDisposedViewerObject)
            {
                implant.FreeformDestroyPassiveDeformationInformation(true);

                // Restores the saved labels first, then clears the temporary safety bits with
                // AND-NOT, so the result never keeps them even if the backup had them.
                if (staticFeatureBackup.ContainsKey(implant))
                {
                    implant.FreeformStaticFeatureLabels = staticFeatureBackup[implant];
                }
                implant.FreeformStaticFeatureLabels = implant.FreeformStaticFeatureLabels & ~TemporarySafetyFeatureLabel;

                bool requirePostProcessing = false;
                // Post-processing runs when there is no undo information, when the change state is
                // unknown (null counts as changed), or when the min-thickness flag has any nonzero
                // value. That includes the -1 this method writes at its end.
                if (this.m_UndoRedoControlInformation == null
                    || (this.m_UndoRedoControlInformation.PartChangedSinceBackup(implant) ?? true)
                    || ((implant as ViewerObject).GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate") ?? 0) != 0)
                {
                    requirePostProcessing = true;
                }

                // Undoes an inverted orientation once and resets the flag to 0, so a later
                // finalize does not flip the mesh back.
                if (((implant as ViewerObject).GetMeshData_Int("FreeformEmergenceProfileInvertedOrientation").GetValueOrDefault(0) > 0))
                {
                    (implant as ViewerObject).InvertMeshOrientation();
                    (implant as ViewerObject).SetMeshData_Int("FreeformEmergenceProfileInvertedOrientation", 0);
                }

                if (requirePostProcessing)
                {
                    // The old preparation margin marker is removed before a new minimum-thickness
                    // marker is built for the tooth.
                    t.RemovePartByType(ToothPartType.TPT_PREP_MARGIN_MARKER);
                    #region Add Marker
                    var m = MinThicknessMarkerMaker.MakeMarker(t, new ToothProcessorException(), null, watchDog: WatchDog);
                    if (m != null)
                    {
                        // For implants with an abutment, only the abutment is thickened, blocked
                        // out and constrained. For occlusally screwed constructions, the adapted
                        // crown parts are adjusted instead.
                        if (t.ImplantTypeHasAbutment)
                        {
                            ToothPart abu = t[ToothPartType.TPT_IMPLANT_ABUTMENT];
                            if (abu != null)
                            {
                                MinThicknessMarkerMaker.AssureThickness(abu, m, WatchDog);
                                BlockOutIfNecessary(t, abu, WatchDog);
                                ApplyConstraintsForPremanufacturedTooth(t, abu);
                                EnqueueToothPartMeshModifiedEvent(abu, null);
                            }
                        }
                        else if (t.ImplantConstructionOcclusallyScrewed ?? false)
                        {
                            //Occlusally screwed constructions are adapted to each other => very dangerous => modify crown and implant
                            foreach (ToothPart adaptedRoot in t.GetAllPartsByType(ToothPartTypeCollection.Adapted))
                            {
                                // Skips any adapted part that is neither anatomic nor reduced.
                                if (!ToothPartTypeCollection.AnatomicParts.Contains(adaptedRoot.PartType) && !ToothPartTypeCollection.ReducedParts.Contains(adaptedRoot.PartType))
                                {
                                    continue;
                                }
                                MinThicknessMarkerMaker.AssureThickness(adaptedRoot, m, WatchDog);
                                ApplyConstraintsForPremanufacturedTooth(t, adaptedRoot);
                                EnqueueToothPartMeshModifiedEvent(adaptedRoot, null);
                            }
                        }
                    }
                    #endregion

                    // Checking for cancel after the marker work means a cancel skips the change
                    // event and the changed-something flag.
                    if (WatchDog != null && WatchDog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }

                    // Flag value 1 is what
                    // WasFreeformEmergenceProfilePotentiallyAppliedToThisMergedPartAfterMerging
                    // reads as true.
                    EnqueueToothPartMeshModifiedEvent(implant, null);
                    (implant as ViewerObject).SetMeshData_Int("FreeformEmergenceProfileProcessorChangedSomething", 1);
                }

                // A positive request becomes -1; values of 0 or below are left as they are.
                if (((implant as ViewerObject).GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate") ?? 0) > 0)
                {
                    (implant as ViewerObject).SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", -1);
                }
            }

            { GC.KeepAlive(this); }
        }

        /// <summary>
        /// Returns null when there is no abutment or tooth, no usable gingiva or unsegmented
        /// replacement, or an implant axis that is NaN, infinite or zero.
        /// </summary>
        public static CutParameters CollectRequiredPartsAndParametersForCut(ToothPart abutment)
        {
            if (abutment != null && abutment.Tooth != null)
            {
                Tooth tooth = abutment.Tooth;
                CutParameters cutParameters = new CutParameters();
                ToothPart gingiva = tooth.GetPartByType(ToothPartType.GingivaScan);
                cutParameters.gingiva = gingiva;

                // The gingiva scan is unusable when it is missing, has no triangles, or its
                // bounding box, grown by 10 on each axis, misses the abutment's box. In that case
                // the unsegmented jaw is used, if the setting allows it.
                if (gingiva == null || gingiva.TriangleCount == 0 || cutParameters.gingiva.BoundingBoxO.GetExtendedAxisLengthOffset(10.0, 10.0, 10.0).Intersect(abutment.BoundingBoxO) == false)
                {
                    if (Config.ApplicationSettings.EmergenceProfileCutScanDataSmoothingUseUnsegmentedJawIfNoGingivaIsThere == true)
                    {
                        // assume it is unsegmented jaw
                        // does not matter if it only contains the individual teeth as single parts or also as merged (good, we need the non-merged version)
                        cutParameters.gingiva = tooth.GetPartByType(ToothPartTypeCollection.Unsegmented);
                    }
                }

                ToothPart toothPart = cutParameters.gingiva;
                if (toothPart == null || toothPart.IsDisposedViewerObject)
                {
                    return null;
                }

                int profileHeight, supportRadiusLevels;
                // The threshold of about 1.19e-7 is single-precision epsilon, so tiny parameter
                // values still count as zero.
                if (tooth.GetConstructionParam(ConstructionParam.EmergenceProfileBorderHeight0, false) > 0.000000119209289f)
                {
                    profileHeight = 1;
                }
                else
                {
                    profileHeight = 0;
                }
                // A mesh-data value overrides the 0 or 1 derived from the construction parameter.
                // The key is read with its spelling as written.
                cutParameters.profileHeight = abutment.GetMeshData_Int("EmegenceProfileBorderHeightOnGingivaLevels") ?? profileHeight;

                if (tooth.GetConstructionParam(ConstructionParam.EmergenceProfileSupportRadius0, false) > 0.000000119209289f)
                {
                    supportRadiusLevels = 1;
                }
                else
                {
                    supportRadiusLevels = 0;
                }
                cutParameters.supportRadiusLevels = abutment.GetMeshData_Int("EmegenceProfileSupportRadiusLevels") ?? supportRadiusLevels;

                // Uses the stored implant axis if there is one, otherwise the abutment's occlusal
                // axis.
                Vec3 implantAxis = abutment.GetMeshData_Direction("EPO_m_ImplantAxis", true) ?? abutment.AxisOcclusal;
                cutParameters.implantAxis = implantAxis;
                if (cutParameters.implantAxis.isNaN_Or_Infinity || cutParameters.implantAxis.isZeroVector)
                {
                    return null;
                }

                return cutParameters;
            }

            return null;
        }

        /// <summary>
        /// True as soon as one applicable tooth's gingiva has a positive count. If the mesh data
        /// has no count, it is computed with CountFreeformableVertices, and a null result counts as
        /// 0, unlike in IsApplicableTooth.
        /// </summary>
        public bool IsAnyApplicableToothFreeformable()
        {
            foreach (Tooth applicableTooth in ApplicableTeeth)
            {
                ToothPart gingiva = applicableTooth[ToothPartType.Gingiva];
                if (gingiva != null)
                {
                    int? freeformableVertexNumber = gingiva.GetMeshData_Int("FreeformableEmergenceProfile");
                    if (!freeformableVertexNumber.HasValue)
                    {
                        freeformableVertexNumber = CountFreeformableVertices(gingiva);
                    }

                    if ((freeformableVertexNumber ?? 0) > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the same flag that FinalizeActionForTooth writes, for use on a part created by
        /// merging.
        /// </summary>
        public static void SetFreeformEmergenceProfilePotentiallyAppliedToThisMergedPartAfterMerging(ToothPart tp)
        {
            if (tp == null)
            {
                return;
            }

            tp.SetMeshData_Int("FreeformEmergenceProfileProcessorChangedSomething", 1);
        }

        /// <summary>
        /// Three-valued result. Any part other than CoreCaseBottom must be a merged type on an
        /// occlusally screwed tooth and be screw-retained in it. A set flag gives true. Without the
        /// flag, parts built before the configured engine build give null (unknown); for example,
        /// build 3 with a threshold of 5 gives null, and build 5 gives false.
        /// </summary>
        public static bool? WasFreeformEmergenceProfilePotentiallyAppliedToThisMergedPartAfterMerging(Tooth t, ToothPart tp)
        {
            if(t==null || tp == null)
            {
                return false;
            }

            if (tp.PartType != ToothPartType.CoreCaseBottom)
            {
                if(!ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                {
                    return false;
                }
            
                if (t.ImplantConstructionOcclusallyScrewed != true)
                {
                    return false;
                }

                if (tp.IsScrewRetainedInTooth(t) == false)
                {
                    return false;
                }
            }

            int? changedSomething = tp.GetMeshData_Int("FreeformEmergenceProfileProcessorChangedSomething");
            if ((changedSomething ?? 0) > 0)
            {
                return true;
            }

            int ignoreEngineBuildFreeform = Config.ApplicationSettings.FreeformEmergenceNeverConsiderOnMergedPartsEngineBuildForTraceabilityFlag;
            if (tp.WasCreatedByEngineBuild < ignoreEngineBuildFreeform)
            {
                return null; // => we don't know if there was a freeform and no customer interaction was made
            }

            return false;
        }

        /// <summary>
        /// A CoreCaseBottom takes priority: it is returned unless its result is false, and in that
        /// case no other part is tried. Otherwise, on occlusally screwed teeth, screw-retained
        /// candidates whose result is true or null are collected.
        /// </summary>
        public static ToothPart FindMergedPartWhereFreeformEmergenceProfileWasPotentiallyAppliedToAfterMerging(Tooth t)
        {
            if (t == null)
            {
                return null;
            }

            if (t[ToothPartType.Gingiva] == null)
            {
                return null;
            }

            if (t[ToothPartType.CoreCaseBottom] is ToothPart ccb)
            {
                if (WasFreeformEmergenceProfilePotentiallyAppliedToThisMergedPartAfterMerging(t, ccb) != false)
                {
                    return ccb;
                }

                // all parts only one bottom - WAS NOT TESTED
                return null;
            }

            // If ccb == null, than it is only an scrp or a bridge

            // "ImplantConstructionOcclusallyScrewed"
            // is only true for fixtures
            if (t.ImplantConstructionOcclusallyScrewed != true)
            {
                return null;
            }

            // occlusal screw part
            var parts = new List<ToothPart>();

            foreach (ToothPart tp in t.GetAllPartsByType(ToothPartTypeCollection.MergedPartsThatCouldContainAnAbutmentBottomThatWasFreeformed))
            {
                // check, if the part could be screw retained (or occlusal part)
                if (tp.IsScrewRetainedInTooth(t) == true)
                {
                    bool? changedSomething = FreeformEmergenceProfileProcessor.WasFreeformEmergenceProfilePotentiallyAppliedToThisMergedPartAfterMerging(t, tp);
                    if (changedSomething != false)
                    {
                        parts.Add(tp);
                    }
                }
            }

            // result logic - imprecise!!
            if (parts.Count == 0)
            {
                // No candidate means no merged part is known to carry the profile.
                return null;
            }
            else if (parts.Count == 1)
            {
                // Returns the single candidate.
                return parts[0];
            }
            else
            {
                // parts.Count > 1 - Multiple parts - select one
                return parts[0];
            }
        }

        /// <summary>
        /// Cleanup runs first; the finally block passes the same flag to base.Dispose even if
        /// Cleanup throws.
        /// </summary>
        protected override unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Cleanup();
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
                    Cleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
