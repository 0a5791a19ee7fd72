/*
 * Decides which teeth and tooth parts feed a digital waxup model with antagonist built from the
 * anatomy of virtually prepared teeth. GetApplicableTeeth checks the base result against the ortho
 * preference, whether any tooth already has a virtual preparation part, and the preoperative
 * planning settings, zeroing priority in several cases. GetDigitalWaxupModelToothPartTypes picks
 * one restoration or initial-situation type present on the tooth and pairs it with a matching
 * original-anatomy type. GetDigitalWaxupModelToothParts then fetches parts for that list.
 * GetPartForInput chooses the preparation or preservation cone underneath.
 */
namespace DentalProcessors
{
    using System.Collections.Generic;
    using DentalData;
    using static DentalData.Config;
    
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomy : ModelDigitalWaxupProcessor
    {
        // if true prefers inlays over crowns
        // if not set/ null default behaviour depends on value in treatment plan options
        public bool? PreferInlaysOverCrowns;

        // if true prefers orth parts for the input/ output parts
        // if not set/ null default behaviour depends on value in treatment plan options (currently false)
        public bool? PreferOrthoParts;

        public ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomy()
        {
            this.CloseProcessorRemovesPartsAgain = false;
        }
                        
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            bool anyHasInputParts = false;
            if (teeth != null && teeth.Count > 0)
            {
                bool? preferOrthoParts = this.PreferOrthoParts;
                TreatmentPlanOptions treatmentPlanOptions = teeth[0].Jaw.TreatmentPlanOptions;

                // A null preference becomes false whenever the jaw has options, so it stays null
                // only without options.
                if (!preferOrthoParts.HasValue && treatmentPlanOptions != null)
                {
                    preferOrthoParts = false;
                }

                // Only ortho types are searched when ortho is preferred, and only non-ortho types
                // when it is not. The full set is used only when the preference stays null.
                ToothPartTypeCollection waxupModelPartTypes = ToothPartTypeCollection.VirtualPreparations;
                if (preferOrthoParts.GetValueOrDefault())
                {
                    // An unset ortho-plans flag counts as excluded and rejects the teeth.
                    if (treatmentPlanOptions != null && treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans != true)
                    {
                        return new List<Tooth>();
                    }

                    waxupModelPartTypes = ToothPartTypeCollection.VirtualPreparationsOnlyOrtho;
                }
                else if (preferOrthoParts == false)
                {
                    waxupModelPartTypes = ToothPartTypeCollection.VirtualPreparationsWithoutOrtho;

                    // Only an explicit false for the initial situation rejects the teeth here.
                    if (treatmentPlanOptions != null && treatmentPlanOptions.InteractiveSessionIncludeInitialSituation == false)
                    {
                        return new List<Tooth>();
                    }
                }

                // This flag matters only outside full preoperative planning mode.
                foreach (Tooth tooth in teeth)
                {
                    if (tooth.GetPartByType(waxupModelPartTypes) != null)
                    {
                        anyHasInputParts = true;
                        break;
                    }
                }
                
                // Outside full planning mode, the processor is still offered at priority zero when
                // a tooth has a virtual preparation part or the exo ortho flag is not false. An
                // explicit false on the allow switch always rejects it. Example: planning mode
                // off, exo ortho false, no such part: an empty list is returned.
                if (!(ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode == true
                      && DentalProcessorDLL.PreoperativeRestorativePlanningSupported == true
                      && ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningMode == true))
                {
                    if ((anyHasInputParts == false && ApplicationSettings.ExoOrthoMode == false) ||
                        ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningMode == false)
                    {
                        // not available outside preoperative planning mode
                        return new List<Tooth>();
                    }

                    // existing input parts or exo ortho mode
                    priority = 0;
                }


                // A false wizard switch forces zero. Otherwise a positive priority drops to zero
                // when model building is not required and either its flag is unset or skipping
                // alignment is disallowed, or when any tooth already has a part to modify.
                if (ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningModeInWizard == false)
                {
                    priority = 0;
                }
                else if (priority > 0 &&
                    tryTeeth[0].Jaw.ModelBuildingRequired != true &&
                    (tryTeeth[0].Jaw.ModelBuildingRequired == null || ApplicationSettings.ModelCreatorAllowSkipAlignmentInPreoperativeRestorativeTreatmentPlanningMode == false))
                {

                    priority = 0;
                }
                else if (priority > 0)
                {
                    foreach (Tooth c in teeth)
                    {
                        // waxups in virtual prep are for restorative planning
                        // always prefer waxups in case we have some.
                        if (this.GetPartToModify(c) != null)
                        {
                            priority = 0;                           
                        }
                    }
                }                
            }
            else
            {
                return teeth;
            }

            // Unlike the non-antagonist processor, teeth are returned even when none has an input
            // part, as long as full planning mode is on.
            return teeth;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // A fresh collection each call lets GetPartForInput remove Preparation safely.
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.PreservationCone);
            return toothPartsResult;
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartsToSet = new ToothPartTypeCollection(ToothPartType.DigitalWaxupModelWithAntagonist);
            return toothPartsToSet;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }


        public override ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
        {
            bool? preferInlays = this.PreferInlaysOverCrowns;
            bool? preferOrthoParts = this.PreferOrthoParts;
            TreatmentPlanOptions treatmentPlanOptions = t.Jaw.TreatmentPlanOptions;
            if (!preferOrthoParts.HasValue && treatmentPlanOptions != null)
            {
                preferOrthoParts = false;
            }

            // An included veneer selects inlays; otherwise an included crown selects crowns;
            // otherwise the field value stands.
            if (treatmentPlanOptions != null)
            {
                if (treatmentPlanOptions.InteractiveSessionIncludeVeneer == true)
                {
                    preferInlays = true;
                }
                else if (treatmentPlanOptions.InteractiveSessionIncludeCrown == true)
                {
                    preferInlays = false;
                }
                
                if (preferOrthoParts == null && treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans != null && treatmentPlanOptions.InteractiveSessionIncludeInitialSituation != null
                    && treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans != treatmentPlanOptions.InteractiveSessionIncludeInitialSituation)
                {
                    preferOrthoParts = treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault();
                }                
            }

            // The first of these that exists on the tooth is chosen below, so restored initial
            // situations outrank restorations, which outrank plain, filled and reduced situations.
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection
                        (
                            // teeth treatment+tmp restortion types
                            ToothPartType.InitialSituationCrown,
                            ToothPartType.InitialSituationInlay,
                            ToothPartType.Crown,
                            ToothPartType.Inlay,
                            ToothPartType.InitialSituation,
                            ToothPartType.InitialSituationFilling,
                            ToothPartType.InitialSituationReducedRestored,
                            ToothPartType.OrthoOptionChoiceIfNotOnlyInitial);

            // without restorations or without veneers and crowns only the reduced parts are used
            if (treatmentPlanOptions != null && (treatmentPlanOptions.InteractiveSessionIncludeRestorations == false ||
                (treatmentPlanOptions.InteractiveSessionIncludeVeneer == false &&
                treatmentPlanOptions.InteractiveSessionIncludeCrown == false)))
            {
                // These early returns skip inlay/crown trimming and the first-present narrowing,
                // so every listed type on the tooth is fetched. The reduced ortho part comes first
                // when ortho is preferred.
                if (preferOrthoParts.GetValueOrDefault())
                {
                    // no anatomy roots but reduced+ortho only
                    return new ToothPartTypeCollection(ToothPartType.InitialSituationReducedOrtho,
                                                        ToothPartType.InitialSituationReducedRestored,
                                                        ToothPartType.OrthoOptionChoiceIfNotOnlyInitial
                                                    );
                }

                // no anatomy roots but reduced only
                return new ToothPartTypeCollection(ToothPartType.InitialSituationReducedRestored,
                                                    ToothPartType.OrthoOptionChoiceIfNotOnlyInitial
                );
            }

            // A null preference keeps both the crown pair and the inlay pair.
            if (preferInlays != null)
            {
                if (preferInlays == false)
                {
                    toothPartsResult.Remove(ToothPartType.InitialSituationInlay);
                    toothPartsResult.Remove(ToothPartType.Inlay);
                }
                else
                {
                    toothPartsResult.Remove(ToothPartType.InitialSituationCrown);
                    toothPartsResult.Remove(ToothPartType.Crown);
                }
            }

            // use the ortho counterparts if the tooth already has ortho parts
            if (preferOrthoParts != null && preferOrthoParts.Value == true && 
                (t[ToothPartType.InitialSituationReducedOrtho] != null || t[ToothPartType.ReducedOrtho] != null))
            {                
                // Runs only for a tooth that already has a reduced ortho part.
                // InitialSituationReducedRestored is never removed before this point, so the
                // inserted InitialSituationReducedOrtho always lands just ahead of it.
                toothPartsResult.Replace(ToothPartType.OriginalHigh, ToothPartType.OriginalHighReducedOrtho);
                toothPartsResult.Replace(ToothPartType.InitialSituationCrown, ToothPartType.InitialSituationCrownReducedOrtho);
                toothPartsResult.Replace(ToothPartType.OriginalLow, ToothPartType.OriginalLowReducedOrtho);
                toothPartsResult.Replace(ToothPartType.InitialSituationInlay, ToothPartType.InitialSituationInlayReducedOrtho);

                // and intermediate parts to detect situation
                toothPartsResult.Insert(toothPartsResult.IndexOf(ToothPartType.InitialSituationReducedRestored), ToothPartType.InitialSituationReducedOrtho);

                // The plain and filled initial situations switch to ortho forms only when one of
                // these ortho parts exists.
                if (t[ToothPartType.ReducedOrtho] != null || t[ToothPartType.InitialSituationOrtho] != null)
                {
                    toothPartsResult.Replace(ToothPartType.InitialSituation, ToothPartType.InitialSituationOrtho);
                    toothPartsResult.Replace(ToothPartType.InitialSituationFilling, ToothPartType.ReducedOrtho);
                }
            }

            // The first type present wins and gets its original-anatomy partner: crown forms get a
            // high original, inlay forms a low one, with ortho forms taking the reduced-ortho
            // originals. If no type is present, the whole list is returned.
            foreach (ToothPartType type in toothPartsResult)
            {
                if (t[type] != null) // input part
                {
                    toothPartsResult = new ToothPartTypeCollection(type);

                    // A bare InitialSituation gets a partner only when both preferences are
                    // explicit. Example: inlays false, ortho false, tooth with InitialSituation
                    // but no crown or inlay parts: the result is InitialSituation plus
                    // OriginalHigh.
                    if (type == ToothPartType.InitialSituationCrown ||
                        (preferInlays == false && preferOrthoParts == false && type == ToothPartType.InitialSituation))
                    {
                        toothPartsResult.Add(ToothPartType.OriginalHigh);
                    }
                    else if (type == ToothPartType.InitialSituationInlay ||
                             (preferInlays == true && preferOrthoParts == false && type == ToothPartType.InitialSituation))
                    {
                        toothPartsResult.Add(ToothPartType.OriginalLow);
                    }
                    else if (type == ToothPartType.InitialSituationCrownReducedOrtho ||
                             (preferInlays == false && preferOrthoParts == true &&
                              (type == ToothPartType.InitialSituation || type == ToothPartType.InitialSituationOrtho)))
                    {
                        toothPartsResult.Add(ToothPartType.OriginalHighReducedOrtho);
                    }
                    else if (type == ToothPartType.InitialSituationInlayReducedOrtho ||
                             (preferInlays == true && preferOrthoParts == true &&
                              (type == ToothPartType.InitialSituation || type == ToothPartType.InitialSituationOrtho)))
                    {
                        toothPartsResult.Add(ToothPartType.OriginalLowReducedOrtho);
                    }
                    // Breaking right away makes replacing the iterated collection harmless.
                    break;
                }
            }

            return toothPartsResult;
        }

        public override List<ToothPart> GetDigitalWaxupModelToothParts(Tooth t)
        {
            // The added partner type makes the tooth lookup return the original-anatomy part along
            // with the chosen part.
            return t.GetAllPartsByTypeOrderedByTypeList(this.GetDigitalWaxupModelToothPartTypes(t));
        }

        // underlying part that is used as input
        public override ToothPart GetPartForInput(Tooth t)
        {
            TreatmentPlanOptions treatmentPlanOptions;

            ToothPartTypeCollection inputParts = this.GetInputParts();

            // The preparation is demoted only when options exist and explicitly exclude
            // restorations, or both veneer and crown.
            if (t != null && t.Jaw != null && (treatmentPlanOptions = t.Jaw.TreatmentPlanOptions) != null)
            {
                // without restorations or without veneers and crowns the preparation is only used if no other input exists
                if (treatmentPlanOptions.InteractiveSessionIncludeRestorations == false ||
                    (treatmentPlanOptions.InteractiveSessionIncludeVeneer == false && treatmentPlanOptions.InteractiveSessionIncludeCrown == false))
                {
                    inputParts.Remove(ToothPartType.Preparation);

                    // if exists other possible input just use this
                    ToothPart pNewInput = t.GetPartByType(inputParts);
                    if (pNewInput != null)
                    {
                        return pNewInput;
                    }

                    // Without a preservation cone the preparation is still used, or null is
                    // returned if it is missing too.
                    return t[ToothPartType.Preparation];
                }
            }

            return t.GetPartByType(inputParts);
        }
        
    }
}
