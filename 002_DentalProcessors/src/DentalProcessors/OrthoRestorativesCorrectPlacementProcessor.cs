/*
 * Corrects the placement of the ortho plan restorative tooth models. It is offered only for the
 * arch or arches that carry ortho plan restorative models or ortho plan parts, and only when the
 * jaw's treatment plan does not exclude ortho plans or restorations. The narrowed tooth list then
 * goes through the base class's selection. Its input part types depend on the public flag
 * ApplicableTeethRequireOrthoRestoratives, which nothing in this class assigns.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalActions;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors {
    // ------------------------------------------------------------------
    /// <summary>
    /// Corrects the placement of the ortho plan restorative tooth models
    /// </summary>
    // ------------------------------------------------------------------
    public class OrthoRestorativesCorrectPlacementProcessor: CorrectPlacementProcessorNew {
        // ------------------------------------------------------------------
        /// <summary>
        /// Default constructor
        /// </summary>		
        // ------------------------------------------------------------------
        public OrthoRestorativesCorrectPlacementProcessor(): base() {
            try {
                ControlTypeName="DentalProcessorControls.Ortho.OrthoRestorativesCorrectPlacementProcessorControl";			
                JawMovementAllowed=false;				

                TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts=false;
            } catch {
                // If setting up throws, the partly built object releases its resources before the
                // exception is rethrown.
                Dispose(true);
                throw;
            } finally {
            }
        }

        public override ToothPartTypeCollection GetModifiedParts() {			
            ToothPartTypeCollection ret=ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
            GC.KeepAlive(this);
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts() {
            // Only an explicit true restricts the input to ortho plan restorative models. False or
            // null also admits the restorative models before adaptation.
            if(ApplicableTeethRequireOrthoRestoratives==true) {
                ToothPartTypeCollection ret=ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
                GC.KeepAlive(this);
                return ret;
            } else {
                ToothPartTypeCollection ret=ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation);
                GC.KeepAlive(this);
                return ret;                
            }
        }

        /// <summary>
        /// The flag is null until assigned, and GetInputParts treats null the same as false.
        /// </summary>
        public bool? ApplicableTeethRequireOrthoRestoratives;

        // ------------------------------------------------------------------
        /// <summary>
        /// Implementation, see base class for detailed description	
        /// </summary>
        /// ------------------------------------------------------------------
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            // Null or empty input is returned as is, without asking the base class.
            if(tryTeeth==null || tryTeeth.Count==0)
                return tryTeeth;
            // The first tooth's jaw stands for all the teeth, and the arch checks below query that
            // jaw rather than the teeth passed in.
            Jaw jaw=tryTeeth[0].Jaw;
            // Without treatment plan options, both checks are skipped and the teeth stay eligible.
            if(jaw.TreatmentPlanOptions != null) {
                if(jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans==false) {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                if(jaw.TreatmentPlanOptions.InteractiveSessionIncludeRestorations==false) {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            // The same part query runs once with true and once with false, and the two results
            // decide which arch's teeth are passed on.
            bool upperHasRestoratives=(   jaw.AllPartsOfType(  ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartType.OrthoPlan),   true).Count > 0  )  ;
            bool lowerHasRestoratives=(   jaw.AllPartsOfType(  ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartType.OrthoPlan),   false).Count > 0  )  ;

            List<Tooth> subteeth_to_pass;
            // For example, parts found only by the false query give lowerHasRestoratives true and
            // upperHasRestoratives false, so only GetLowerTeeth(tryTeeth) reaches the base class.
            // With neither, an empty list is returned at once.
            if(upperHasRestoratives && lowerHasRestoratives) {
                // A copy is passed, so the base class never receives the caller's own list.
                subteeth_to_pass=new List<Tooth>(tryTeeth);
            } else if(upperHasRestoratives) {
                subteeth_to_pass=ToothList.GetUpperTeeth(tryTeeth);
            } else if(lowerHasRestoratives) {
                subteeth_to_pass=ToothList.GetLowerTeeth(tryTeeth);
            } else {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            List<Tooth> teeth=base.GetApplicableTeeth(subteeth_to_pass, ref priority);			
            return teeth;			
        }		
    }
}
