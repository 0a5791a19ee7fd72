/*
 * Configures a placement-correction processor that works only on ortho plan parts. The constructor
 * sets the control type and forbids jaw movement. The part-type overrides name the ortho plan as
 * both the input and the modified part, and the two feature overrides switch off tooth scaling and
 * symmetry. GetApplicableTeeth takes the base class's candidate teeth and either drops them all,
 * when the mode and setup flags or the jaw's treatment plan rule them out, or returns them with
 * priority forced to zero.
 */
using System;
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;
using DentalActions;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors {
    // ------------------------------------------------------------------
    /// <summary>
    /// Corrects the placement of the ortho plan parts
    /// </summary>
    // ------------------------------------------------------------------
    public class OrthoCorrectPlacementProcessor: CorrectPlacementProcessorNew {
        // ------------------------------------------------------------------
        /// <summary>
        /// Default constructor
        /// </summary>		
        // ------------------------------------------------------------------
        public OrthoCorrectPlacementProcessor(): base() {
            try {
                ControlTypeName="DentalProcessorControls.Ortho.OrthoCorrectPlacementProcessorControl";			
                JawMovementAllowed=false;

            } catch {
                // If setting up throws, the partly built object releases its resources before the
                // exception is rethrown.
                Dispose(true);
                throw;
            } finally {
            }
        }

        public override ToothPartTypeCollection GetModifiedParts() {			
            return new ToothPartTypeCollection(ToothPartType.OrthoPlan);
        }

        public override ToothPartTypeCollection GetInputParts() {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlan);
        }

        public override bool? DisallowAnyToothScalingForAnyTooth() {
            bool? ret=true;
            return ret;
        }

        public override bool? DisallowAnySymmetryFeature() {
            bool? ret=true;
            return ret;
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Implementation, see base class for detailed description	
        /// </summary>
        /// ------------------------------------------------------------------
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            List<Tooth> teeth=base.GetApplicableTeeth(tryTeeth, ref priority);
            if(teeth != null && teeth.Count > 0) {
                // Teeth are dropped when neither ortho mode flag is on, or when
                // OrthoVirtualSetupAllowed is off whatever the modes are. For example, OrthoMode
                // true with OrthoVirtualSetupAllowed false still yields an empty list.
                if((!ApplicationSettings.OrthoModeAllowForRestorative && !ApplicationSettings.OrthoMode) || !DentalProcessorDLL.OrthoVirtualSetupAllowed) {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            
                // Only the first tooth's jaw is checked. Null treatment plan options leave the
                // teeth eligible.
                if(teeth[0].Jaw.TreatmentPlanOptions != null && teeth[0].Jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans==false) {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                // Teeth that pass every check are offered with priority zero, overriding whatever
                // the base class set.
                priority=0;
                return teeth;
            }
            // A null or empty base result is passed on unchanged, so callers can still get null
            // here.
            GC.KeepAlive(this);
            return teeth;
        }
    }
}
