/*
 * Runs the non-antagonist virtual-preparation processor in ortho mode. Setting PreferOrthoParts
 * makes GetApplicableTeeth reject jaws whose options do not include ortho plans, and it switches
 * part selection to ortho types when the tooth already has them. Results go to the ortho-plan
 * model part.
 */
namespace DentalProcessors
{
    using DentalData;
    
    /// <summary>
    /// Digital waxup model processor for virtually prepared teeth that creates the model for ortho plans.
    /// </summary>
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeethForOrthoPlan : ModelDigitalWaxupProcessorForVirtualPreparedTeeth
    {
        public ModelDigitalWaxupProcessorForVirtualPreparedTeethForOrthoPlan()
        {            
            this.PreferOrthoParts = true;          // prefer ortho parts as input
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartsToSet = new ToothPartTypeCollection(ToothPartType.DigitalWaxupModelWithoutAntagonistForOrthoPlan);
            return toothPartsToSet;
        }        
       
        /// <summary>
        /// The base GetPartForInput removes only Preparation, so this first candidate is still
        /// tried when restorations are excluded.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection toothPartsResult = new ToothPartTypeCollection(ToothPartType.EletricEngineProcessingResultModel, 
                                                                                    ToothPartType.Preparation, 
                                                                                    ToothPartType.PreservationCone);
            return toothPartsResult;
        }
        
    }
}
