/*
 * Decides which teeth and tooth parts feed a digital waxup model without antagonist for virtually
 * prepared teeth. GetApplicableTeeth filters the base result by application settings, the jaw's
 * treatment plan options and the ortho preference, and lowers priority to zero in several cases.
 * It accepts the teeth only when some tooth's waxup model parts include an ortho-reduced type.
 * GetDigitalWaxupModelToothPartTypes builds an ordered list of candidate part types, trims it by
 * the inlay/crown and ortho preferences, and shrinks it to the first type the tooth has.
 * GetPartForInput picks the preparation or preservation cone the model is built on.
 */
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;



namespace DentalProcessors
{
    
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeeth : ModelDigitalWaxupProcessor
    {
        // if true prefers inlays over crowns
        // if not set/ null default behaviour depends on value in treatment plan options
        public bool? PreferInlaysOverCrowns;

        // if true prefers orth parts for the input/ output parts
        // if not set/ null default behaviour depends on value in treatment plan options (currently false)
        public bool? PreferOrthoParts;

        public ModelDigitalWaxupProcessorForVirtualPreparedTeeth()
        {            
            this.CloseProcessorRemovesPartsAgain = false;
        }

                
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (teeth != null && teeth.Count > 0)
            {
                // All three switches must be true, or no teeth are returned at all. With them on,
                // priority still drops to zero when planning mode or either wizard switch is not
                // true.
                if (!(ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningModeForReducedTeeth == true && DentalProcessorDLL.PreoperativeRestorativePlanningSupported == true &&
                    ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningMode == true))
                {
                    // not enabled for preoperative planning of reduced teeth
                    return new List<Tooth>();
                }
                else if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode == false || 
                        ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningModeForReducedTeethInWizard == false ||
                        ApplicationSettings.ModelCreatorAllowInPreoperativeTreatmentPlanningModeInWizard == false)                       
                {
                    // only available for full automation
                    priority = 0;
                }
                

                // A null PreferOrthoParts becomes false whenever the jaw has treatment plan
                // options. It stays null only without options, and then neither rejection below
                // applies.
                bool? preferOrthoParts = this.PreferOrthoParts;
                if (!preferOrthoParts.HasValue && teeth[0].Jaw.TreatmentPlanOptions != null)
                {
                    preferOrthoParts = false;
                }

                // The ortho preference requires the session to include ortho plans, and an unset
                // flag counts as excluded. Without it, only an explicit false for the initial
                // situation rejects the teeth.
                if (preferOrthoParts.GetValueOrDefault())
                {
                    if (teeth[0].Jaw.TreatmentPlanOptions != null && teeth[0].Jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans != true)
                    {
                        return new List<Tooth>();
                    }
                }
                else if (preferOrthoParts == false && teeth[0].Jaw.TreatmentPlanOptions != null && teeth[0].Jaw.TreatmentPlanOptions.InteractiveSessionIncludeInitialSituation == false)
                {
                    return new List<Tooth>();
                }

                // The first ortho-reduced part found on any tooth ends the search and returns all
                // teeth. If no tooth has one, the empty list at the end is returned.
                foreach (Tooth c in teeth)
                {
                    List<ToothPart> inputParts = this.GetDigitalWaxupModelToothParts(c);
                    if (inputParts != null)
                    {
                        foreach (ToothPart tp in inputParts)
                        {
                            if (tp != null && ToothPartTypeCollection.OrthoReducedParts.Contains(tp.PartType))
                            {
                                // Example: ModelBuildingRequired null always zeroes priority,
                                // while false zeroes it only when the skip-alignment setting is
                                // false.
                                if (priority > 0 &&
                                    tryTeeth[0].Jaw.ModelBuildingRequired != true &&
                                    (tryTeeth[0].Jaw.ModelBuildingRequired == null || ApplicationSettings.ModelCreatorAllowSkipAlignmentInPreoperativeRestorativeTreatmentPlanningMode == false))
                                {
                                    priority = 0;
                                }
                                else if (priority > 0)
                                {
                                    // Otherwise any tooth that already has a part to modify zeroes
                                    // priority.
                                    foreach (Tooth c2 in teeth)
                                    {
                                        // waxups in virtual prep are for restorative planning
                                        // always prefer waxups in case we have some.
                                        if (this.GetPartToModify(c2) != null)
                                        {
                                            priority = 0;
                                        }
                                    }
                                }

                                return teeth;
                            }
                        }
                    }
                }
            }
            else
            {
                // A null or empty base result passes through unchanged.
                return teeth;
            }

            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // A new collection is built on each call, so GetPartForInput can remove Preparation
            // from it without affecting later calls.
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.PreservationCone);
            return toothPartsResult;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartsToSet = new ToothPartTypeCollection(ToothPartType.DigitalWaxupModelWithoutAntagonist);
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

            // Treatment plan flags override the inlay field: an included veneer selects inlays,
            // otherwise an included crown selects crowns.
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

            // Candidates are tried in this order. Example: crown included and veneer not, no ortho
            // parts: OriginalLow is removed. A tooth that has only InitialSituationReducedRestored
            // then ends up with that single type.
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection
                        (
                            ToothPartType.OriginalHigh,
                            ToothPartType.OriginalLow,
                            ToothPartType.OrthoOptionChoiceIfNotOnlyInitial,
                            ToothPartType.InitialSituationReducedRestored
                        );

            // A null preference keeps both originals, so whichever comes first in the list and
            // exists on the tooth wins.
            if (preferInlays != null)
            {
                if (preferInlays == false)
                {
                    toothPartsResult.Remove(ToothPartType.OriginalLow);
                }
                else
                {
                    toothPartsResult.Remove(ToothPartType.OriginalHigh);
                }
            }

            // use the ortho counterparts if the tooth already has ortho parts
            if (preferOrthoParts != null && preferOrthoParts.Value == true)
            {
                // Ortho types are swapped in only when the tooth already has a reduced ortho part.
                // ReducedOrtho then becomes the last candidate.
                if (t[ToothPartType.InitialSituationReducedOrtho] != null || t[ToothPartType.ReducedOrtho] != null)
                {
                    toothPartsResult.Replace(ToothPartType.OriginalHigh, ToothPartType.OriginalHighReducedOrtho);
                    toothPartsResult.Replace(ToothPartType.OriginalLow, ToothPartType.OriginalLowReducedOrtho);
                    toothPartsResult.Remove(ToothPartType.OrthoOptionChoiceIfNotOnlyInitial);
                    toothPartsResult.Replace(ToothPartType.InitialSituationReducedRestored, ToothPartType.InitialSituationReducedOrtho);
                    toothPartsResult.Add(ToothPartType.ReducedOrtho);
                }
            }
            
            // Keeps only the first type present on the tooth, or the whole list if none is
            // present. Replacing the collection inside the loop is harmless because the loop
            // breaks right after.
            foreach (ToothPartType type in toothPartsResult)
            {
                if (t[type] != null) // input part
                {
                    toothPartsResult = new ToothPartTypeCollection(type);                    
                    break;
                }
            }

            return toothPartsResult;
        }

        public override ToothPart GetPartForInput(Tooth t)
        {            
            TreatmentPlanOptions treatmentPlanOptions;

            ToothPartTypeCollection inputParts = this.GetInputParts();

            // The preparation is demoted only when the jaw has options that exclude restorations,
            // or explicitly exclude both veneer and crown. An unset flag does not count as
            // excluded.
            if (t != null && t.Jaw != null && (treatmentPlanOptions = t.Jaw.TreatmentPlanOptions) != null)
            {
                // without restorations or without veneers and crowns the preparation is only used if no other input exists
                if (treatmentPlanOptions.InteractiveSessionIncludeRestorations == false ||
                    (treatmentPlanOptions.InteractiveSessionIncludeVeneer == false && treatmentPlanOptions.InteractiveSessionIncludeCrown == false))
                {
                    // remove preparation from possible input parts
                    inputParts.Remove(ToothPartType.Preparation);

                    // if exists other possible input just use this
                    ToothPart pNewInput = t.GetPartByType(inputParts);
                    if (pNewInput != null)
                    {
                        return pNewInput;
                    }

                    // Without a preservation cone the preparation is still used, or null comes
                    // back if the tooth has neither.
                    return t[ToothPartType.Preparation];
                }
            }

            // In every other case both candidates are offered, with the preparation listed first.
            return t.GetPartByType(inputParts);
        }        
    }
}
