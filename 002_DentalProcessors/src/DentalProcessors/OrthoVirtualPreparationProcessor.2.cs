/*
 * Shared base of the ortho virtual preparation processors. Subclasses supply the input type, the
 * result type and the shrinking parameter; this class uses the input type to find the preparation
 * part on a tooth. It accepts or rejects each tooth by the jaw's treatment plan options, and it
 * keeps the insertion axis as mesh-data directions on the input part and on its ortho counterpart.
 * Its own input and modified part lists are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using System.Collections;
using DentalHelperLib.Ortho;

namespace DentalProcessors
{
    public class OrthoVirtualPreparationProcessor : VirtualPreparationProcessor
    {
        /// <summary>
        /// Built once in the constructor and returned by GetModifiedPartsIndirectly.
        /// </summary>
        public ToothPartTypeCollection ModifiedPartTypesIndirectly;

        public OrthoVirtualPreparationProcessor()
        {
            try
            {
                m_DongleModuleID = 0;
                ControlTypeName = "DentalProcessorControls.Ortho.OrthoVirtualPreparationProcessorControl";

                ToothPartTypeCollection obnos = new ToothPartTypeCollection(ToothPartType.Obnos, ToothPartType.OrthoObnos);
                ToothPartTypeCollection virtualPrepHelperMassParts = ToothPartTypeCollection.ToothMassLossVisualizationHelperParts;
                IEnumerable<ToothPartType> virtualPrepMinthicknessParts = ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values;
                IEnumerable<ToothPartType> virtualPrepToothmodelParts = ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values;

                // Combines the obnos types, the mass-loss helper parts and the mapped
                // min-thickness and adapted tooth model types.
                this.ModifiedPartTypesIndirectly = obnos.Join(virtualPrepHelperMassParts).Join(virtualPrepMinthicknessParts).Join(virtualPrepToothmodelParts);


                ToothPartTypeCollection toothparts = this.ModifiedPartTypesIndirectly;

                ToothPartTypeCollection virtualPrepCrownToothmodelAndMinthicknessParts = new ToothPartTypeCollection(
                    ToothPartType.VirtualPreparationCrown, ToothPartType.VirtualPreparationCrownToothmodelAdapted, ToothPartType.VirtualPreparationCrownMinthickness);

                // Appends the three plain virtual preparation crown types to the collection taken
                // from ModifiedPartTypesIndirectly.
                toothparts.AddRange(virtualPrepCrownToothmodelAndMinthicknessParts);

                this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;

            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Fails when neither ortho flag is on, or when preoperative restorative planning is off.
        /// For example, with SolverenOrthoSupported false, OrthoStudyModelAllowed true and planning
        /// supported, the base check decides.
        /// </summary>
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            if (!DentalProcessorDLL.SolverenOrthoSupported && !DentalProcessorDLL.OrthoStudyModelAllowed)
            {
                GC.KeepAlive(this);
                return false;
            }
            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
            {
                GC.KeepAlive(this);
                return false;
            }
            return base.DongleModuleCheckDirect(activatedModules);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return this.ModifiedPartTypesIndirectly;
        }

        public override ToothPart GetPartForInput(Tooth t)
        {
            return GetPreparationPart(t);
        }

        /// <summary>
        /// Takes entry 0 of GetModifiedParts, so subclasses must return at least one type.
        /// </summary>
        public override ToothPartType? GetShrunkResultToothPartType(Tooth t)
        {
            ToothPartType? r = GetModifiedParts()[0];
            GC.KeepAlive(this);
            return r;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        /// <summary>
        /// Looks the part up by GetInputParts, so each subclass finds its own preparation type.
        /// </summary>
        public override ToothPart GetPreparationPart(Tooth t)
        {
            ToothPart r = t.GetPartByType(GetInputParts());
            GC.KeepAlive(this);
            return r;
        }

        /// <summary>
        /// A tooth qualifies only if it has a preparation part, is an ortho restorative tooth and
        /// is not excluded by the plan options. Every unset option counts as include.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t != null)
            {
                var tpart = GetPreparationPart(t);
                if (tpart != null)
                {
                    // A null answer from IsOrthoRestorativeTooth counts as yes.
                    if (!DataManager.IsOrthoRestorativeTooth(t).GetValueOrDefault(true)) { GC.KeepAlive(this); return false; }

                    
                    var j = t.Jaw;
                    if (j.TreatmentPlanOptions != null)
                    {
                        var p = j.TreatmentPlanOptions;

                        // Excluding ortho plans rejects parts in the ortho plan set.
                        if (!p.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(true))
                        {
                            if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpart.PartType))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }


                        // Excluding the initial situation rejects parts outside that set, so with
                        // both ortho plans and the initial situation excluded, every part is
                        // rejected.
                        if (!p.InteractiveSessionIncludeInitialSituation.GetValueOrDefault(true))
                        {
                            if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpart.PartType))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }

                        if (!p.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                        {
                            if (ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(tpart.PartType))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }

                        // Crown preparation or base parts are rejected when either crowns or
                        // restorations are excluded.
                        if ((!p.InteractiveSessionIncludeCrown.GetValueOrDefault(true)) || (!p.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)))
                        {
                            var v = ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns;
                            if (v.Contains(tpart.PartType))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }
                        // Veneer preparation or base parts are rejected the same way, when either
                        // veneers or restorations are excluded.
                        if ((!p.InteractiveSessionIncludeVeneer.GetValueOrDefault(true)) || (!p.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)))
                        {
                            var v = ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers;
                            if (v.Contains(tpart.PartType))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }
                    }

                    GC.KeepAlive(this);
                    return true;
                }
            }


            GC.KeepAlive(this);
            return false;

        }

        /// <summary>
        /// Tries three stored directions in order and returns the first that is finite and
        /// non-zero, else Vec3.NaN. For a part of type OrthoVirtualPreparationCrown the first key
        /// is "VirtualPreparationAxis_OrthoVirtualPreparationCrown", then "AxisOcclusal", then the
        /// ortho key on the ortho part.
        /// </summary>
        public override Vec3 GetAxisInsertionForTooth(Tooth t)
        {
            var r = GetPartForInput(t);
            if (r != null)
            {
                var s1 = r.PartType.ToString();
                var s2 = "VirtualPreparationAxis_";
                
                var i = r.GetMeshData_Direction(s2 + s1);
                
                if (i != null && !i.Value.isNaN_Or_Infinity && !i.Value.isZeroVector)
                {
                    GC.KeepAlive(this);
                    return i.Value;
                }
                else
                {
                    var j = r.GetMeshData_Direction("AxisOcclusal");
                    if (j != null && !j.Value.isNaN_Or_Infinity && !j.Value.isZeroVector)
                    {
                        GC.KeepAlive(this);
                        return j.Value;
                    }
                    else
                    {

                        var ortho = DataManager.GetOrthoPartOfVirtualPreparationPart(r);

                        if (ortho != null)
                        {
                            // The ortho key is built from the input part's type name, not the
                            // ortho part's, which matches what SetAxisInsertionForTooth writes.
                            var s2a = r.PartType.ToString();
                            var s2b = "OrthoVirtualPreparationAxis_";

                            var k = ortho.GetMeshData_Direction(s2b + s2a);
                            
                            if (k != null && !k.Value.isNaN_Or_Infinity && !k.Value.isZeroVector)
                            {
                                GC.KeepAlive(this);
                                return k.Value;
                            }
                        }
                    }
                }
            }
            return Vec3.NaN;
        }

        /// <summary>
        /// Writes the same vector under all three keys the getter reads and saves each to file, so
        /// the getter finds it at its first lookup.
        /// </summary>
        public override void SetAxisInsertionForTooth(Tooth t, Vec3 a)
        {
            var r = GetPartForInput(t);
            if (r != null)
            {
                var s1 = r.PartType.ToString();
                var s2 = "VirtualPreparationAxis_";
                r.SetMeshData_Direction(s2 + s1, a, writeMeshDataToFile: true);
                r.SetMeshData_Direction("AxisOcclusal", a, writeMeshDataToFile: true);

                var ortho = DataManager.GetOrthoPartOfVirtualPreparationPart(r);

                if (ortho != null)
                {
                    var s2a = r.PartType.ToString();
                    var s2b = "OrthoVirtualPreparationAxis_";

                    ortho.SetMeshData_Direction(s2b + s2a, a, writeMeshDataToFile: true);
                }

            }

            GC.KeepAlive(this);
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        /// <summary>
        /// Only when the setting is exactly true does this return the reduced ortho target
        /// restorative part, with tooth model adaptation requested; false or unset gives null.
        /// </summary>
        public override ToothPart GetAdditionalOuterSurfaceLimitingPart(Tooth t)
        {
            if (global::DentalData.Config.ApplicationSettings.VirtualPreparationRestorationAsLimit == true)
            {
                bool? adaptToothModel = true;
                ToothPart r = DataManager.GetOrthoReducedToothTargetRestorativePart(t, GetPartForInput(t), adaptToothModel);
                GC.KeepAlive(this);
                return r;
            }
            return null;
        }
    }

}
