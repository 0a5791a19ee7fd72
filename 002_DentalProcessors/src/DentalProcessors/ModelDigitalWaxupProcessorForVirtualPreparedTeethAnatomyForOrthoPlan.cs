namespace DentalProcessors
{
    using DentalData;
    
    /// <summary>
    /// Digital waxup model processor (with antagonist) for virtually prepared teeth that creates the model for ortho plans.
    /// </summary>
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomyForOrthoPlan : ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomy
    {
        public ModelDigitalWaxupProcessorForVirtualPreparedTeethAnatomyForOrthoPlan()
        {            
            // This makes GetApplicableTeeth match against VirtualPreparationsOnlyOrtho, and with
            // treatment plan options present it requires InteractiveSessionIncludeOrthoPlans to be
            // true.
            this.PreferOrthoParts = true;          // prefer ortho parts as input
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartsToSet = new ToothPartTypeCollection(ToothPartType.DigitalWaxupModelWithAntagonistForOrthoPlan);
            return toothPartsToSet;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // In plans without restorations, or without both veneers and crowns, Preparation is
            // removed from this list and used only as the fallback.
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection(ToothPartType.EletricEngineProcessingResultModel, 
                                                                                    ToothPartType.Preparation, 
                                                                                    ToothPartType.PreservationCone);
            return toothPartsResult;
        }

    }
}
