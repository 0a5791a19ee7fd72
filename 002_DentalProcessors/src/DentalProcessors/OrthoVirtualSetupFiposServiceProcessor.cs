/*
 * Narrows the base virtual setup selection with a mode and support check, a treatment-plan check
 * and ortho plan checks, and decides whether the user may move teeth by hand. GetApplicableTeeth
 * returns the base teeth only when SolverenOrthoMode and SolverenOrthoSupported are both on. It
 * drops them when the treatment plan excludes ortho plans outside the wizard calculation, and
 * otherwise lowers their priority to zero unless some tooth still lacks a plan.
 * GetAllowManualToothMovementByUser returns true only when three settings are all on.
 */
using System;
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;
using DentalActions;
using DentalBaseDotNet;
using DentalVisual;

namespace DentalProcessors {
	// ------------------------------------------------------------------
	/// <summary>
	/// Variant of the OrthoVirtualSetupProcessor which is only offered in the Solveren ortho mode.
	/// </summary>
	// ------------------------------------------------------------------
    public class OrthoVirtualSetupFiposServiceProcessor: OrthoVirtualSetupProcessor {		
		// ------------------------------------------------------------------
		/// <summary>
		/// Default constructor
		/// </summary>
		// ------------------------------------------------------------------
		public OrthoVirtualSetupFiposServiceProcessor() {
			try {
				m_DongleModuleID = 44;				
			} catch {
				// If setting up throws, the partly built object releases its resources before the
				// exception is rethrown.
				Dispose(true);
				throw;
			} finally {
			}
		}
        
		// ------------------------------------------------------------------
        /// <summary>
        /// Implementation, see base class for detailed description	
        /// </summary>		
        // ------------------------------------------------------------------
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            List<Tooth> teeth=base.GetApplicableTeeth(tryTeeth, ref priority);
            if(teeth != null && teeth.Count > 0) {
                if(ApplicationSettings.SolverenOrthoMode && DentalProcessorDLL.SolverenOrthoSupported) {				
                    bool orthoPlanMissingForOneOrMoreTeeth=false;
                    bool orthoToothMovedForOneOrMoreTeeth=false;
                    // The treatment-plan exclusion is skipped only when
                    // CalculateApplicableTeethForWizard is true. Null counts as false here, so the
                    // exclusion still applies.
                    if(!(CalculateApplicableTeethForWizard==true) && teeth[0].Jaw.TreatmentPlanOptions!=null && teeth[0].Jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans==false) {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }

                    // When the user has not triggered the ortho workflow (false or null) and the
                    // wizard setting requires selecting the next step, priority drops to zero
                    // without the teeth being inspected. A priority already at zero or below also
                    // skips the inspection.
                    if(!(teeth[0].Jaw.OrthoWorkflowTriggeredByUser==true) && ApplicationSettings.SolverenOrthoModeToothSetupInWizardRequireSelectNextStep) {
                        priority=0;
                    } else if(priority > 0) {
                        foreach(Tooth tooth in teeth) {
                            ToothPart orthoPlan=tooth[ToothPartType.OrthoPlan];
                            if(orthoPlan == null) {
                                orthoPlanMissingForOneOrMoreTeeth=true;
                            } else if(DentalHelperLib.Ortho.DataManager.HasOrthoToothBeenMoved(orthoPlan)==true) {
                                orthoToothMovedForOneOrMoreTeeth=true;
                            }
                        }

                        // Priority survives only when at least one tooth has no ortho plan and no
                        // tooth with a plan has been moved. For example, tooth A without a plan
                        // and tooth B with an unmoved plan keep the priority, but if B's plan was
                        // moved, priority becomes zero.
                        if(orthoToothMovedForOneOrMoreTeeth || !orthoPlanMissingForOneOrMoreTeeth) {
                            priority=0;
                        }
                    }

                    GC.KeepAlive(this);
                    return teeth;
                } else {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            // A null or empty base result is passed on unchanged.
            GC.KeepAlive(this);
            return teeth;
        }	

        // -------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Implementation, see base class for detailed description	
        /// </summary>		
        // -------------------------------------------------------------------------------------------------------------
        public override bool? GetAllowManualToothMovementByUser(List<Tooth> teeth) {
            // All three conditions must hold; otherwise false, never null, is returned.
            if(ApplicationSettings.SolverenOrthoMode && ApplicationSettings.SolverenOrthoFiposProcessorAllowManualToothMovement && DentalProcessorDLL.OrthoVirtualSetupAllowed) {
                bool? ret = true;
                GC.KeepAlive(this);
                return ret;
            } else {
                bool? ret = false;
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}
