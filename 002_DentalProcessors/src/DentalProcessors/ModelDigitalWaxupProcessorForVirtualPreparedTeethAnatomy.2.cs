/*
 * Picks the teeth and waxup-model parts for the anatomy variant of the virtual-preparation waxup
 * step. In supported preoperative planning mode, GetApplicableTeeth returns the base result and
 * adjusts priority. Otherwise it needs a tooth with a virtual preparation, or Solveren ortho mode,
 * and then returns the teeth with priority 0. For reconstructed teeth,
 * GetDigitalWaxupModelToothPartTypes picks one restoration or crown type, sometimes paired with a
 * companion type; other teeth get both virtual preparation mesh types.
 * GetDigitalWaxupModelToothParts fetches the parts of whatever types were chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalServices;

namespace DentalProcessors
{
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomy : ModelDigitalWaxupProcessor
    {
        public bool? PreferInlaysOverCrowns;
        public ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomy()
        {
            CloseProcessorRemovesPartsAgain = false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (teeth is not { Count: not 0 }) return teeth;

            bool postOpToothWithIncompleteWaxup = false;
            foreach (Tooth t in teeth) {
                // A tooth counts when it has any part of a VirtualPreparations type, and the first
                // such tooth ends the search.
                if (t.GetPartByType(ToothPartTypeCollection.VirtualPreparations) is { } ) {
                    postOpToothWithIncompleteWaxup = true;
                    break;
                }
            }

            // In this mode the flag found above is ignored. Priority survives only if
            // ModelBuildingRequired is true, or if it is false and skipping alignment is allowed,
            // and in both cases only when no tooth has a part to modify.
            if (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && DentalProcessorDLL.PreoperativeRestorativePlanningSupported) {
                if (priority > 0) {
                    if (tryTeeth[0].Jaw.ModelBuildingRequired != true && (tryTeeth[0].Jaw.ModelBuildingRequired is not { } || DentalData.Config.ApplicationSettings.ModelCreatorAllowSkipAlignmentInPreoperativeRestorativeTreatmentPlanningMode == false)) {
                        priority = 0;
                    }
                    else {
                        foreach (Tooth t in teeth) {
                            if (GetPartToModify(t) != null) {
                                priority = 0;
                            }
                        }
                    }
                }
                return teeth;
            }
            // Outside planning mode, a jaw with no virtual preparation gets no teeth unless
            // Solveren ortho mode is on.
            if (postOpToothWithIncompleteWaxup == false && DentalData.Config.ApplicationSettings.SolverenOrthoMode == false) {
                return new List<Tooth>();
            }
            // Here the teeth are returned, but always at priority 0.
            priority = 0;
            return teeth;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FDICorrTargetBezierOpen, ToothPartType.CompleteUpToPreFDICorrTargetBezier);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.InterimCompleteBezierToolAxisAligned);
        }

        public override ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
        {
            ToothPartTypeCollection results;
            if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
            {
                // The local copy shadows the field, so per-tooth options leave the field
                // unchanged.
                bool? PreferInlaysOverCrowns = this.PreferInlaysOverCrowns;
                results = new ToothPartTypeCollection(new[]
                {
                    ToothPartType.DigitalRestorationVectorBundleUnprepared, ToothPartType.DigitalRestorationMeshCompleteOrthoWithoutBorder, ToothPartType.CrownFromPreparationMesh, ToothPartType.CrownFromPreparationMeshCompleteOrtho, ToothPartType.DigitalRestorationMesh, ToothPartType.DigitalRestorationMeshCompleteOrtho, ToothPartType.VirtualPreparationMeshCompleteOrtho, ToothPartType.VirtualPreparationMesh
                });

                // These two tests are exclusive because they require opposite veneer values.
                // Excluding veneers prefers inlays; excluding crowns while veneers are allowed
                // prefers crowns.
                if (t.Jaw.TreatmentPlanOptions != null && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeVeneer == false)
                {
                    PreferInlaysOverCrowns = true;
                }
                if (t.Jaw.TreatmentPlanOptions != null && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeCrown == false && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeVeneer != false)
                {
                    PreferInlaysOverCrowns = false;
                }
                // False removes the two ortho crown/restoration types, and true removes the
                // non-ortho crown and the unprepared vector bundle. The two DigitalRestorationMesh
                // types stay in both cases.
                if (PreferInlaysOverCrowns != null)
                {
                    if (!PreferInlaysOverCrowns.Value)
                    {
                        results.Remove(ToothPartType.CrownFromPreparationMeshCompleteOrtho);
                        results.Remove(ToothPartType.DigitalRestorationMeshCompleteOrthoWithoutBorder);
                    }
                    else
                    {
                        results.Remove(ToothPartType.CrownFromPreparationMesh);
                        results.Remove(ToothPartType.DigitalRestorationVectorBundleUnprepared);
                    }
                }

                // The first type present becomes the result. For example, a tooth with
                // DigitalRestorationVectorBundleUnprepared gets that type plus RestorationMesh,
                // and the ortho-without-border type brings RestorationMeshCompleteOrtho with it.
                foreach (ToothPartType PartType in results)
                {
                    if (t[PartType] != null)
                    {
                        results = new ToothPartTypeCollection(PartType);
                        if (PartType == ToothPartType.DigitalRestorationVectorBundleUnprepared)
                        {
                            results.Add(ToothPartType.RestorationMesh);
                        }
                        else if (PartType == ToothPartType.DigitalRestorationMeshCompleteOrthoWithoutBorder)
                        {
                            results.Add(ToothPartType.RestorationMeshCompleteOrtho);
                        }
                        break;
                    }
                }
                // If none of the types is present, the whole filtered candidate set is returned.
                return results;
            }
            // Teeth without a reconstruction use only the virtual preparation meshes.
            return new ToothPartTypeCollection(ToothPartType.VirtualPreparationMeshCompleteOrtho, ToothPartType.VirtualPreparationMesh);
        }

        public override List<ToothPart> GetDigitalWaxupModelToothParts(Tooth t)
        {
            // The types are worked out per tooth first, and then every part of those types is
            // collected.
            return t.GetAllPartsByType(GetDigitalWaxupModelToothPartTypes(t));
        }
    }
}
