/*
 * Offers a "select next step" processor in implant planning mode, after a once-only licence gate.
 * The base class list is returned at the base class priority while any implant has not yet been
 * handled by this processor, and at priority 0 once all of them have. FinalizeAction marks each
 * applicable tooth's implant as handled, and UndoAction resets that count to 0, so after an undo
 * the step is offered at the base priority again.
 */
using System.Collections.Generic;

namespace DentalProcessors
{
    public class SelectNextStepImplantPlanningProcessor : DentalHelperLib.ImplantPlanningProcessorBase
    {
        public SelectNextStepImplantPlanningProcessor() : base()
        {
            // Configure the processor. See IPreProcessor for details.
            ControlTypeName = "DentalProcessorControls.SelectNextStepImplantPlanningProcessorControl";
            m_DongleModuleID = 11;
            MultithreadAction = false;
        }


        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Checks planning mode and the jaw data of the first tooth in tryTeeth, not in the
            // base class result.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw is not null && tryTeeth[0].Jaw.ImplantPlanningData is not null)
            {
                // Licence dongle check, done once
                if (ModuleGlobals.SelectNextStepApplicableTeethLicenseState == 0)
                {
                    // Writing 1 before the check means a failure sticks and later calls return an
                    // empty list; success moves the state to 2.
                    ModuleGlobals.SelectNextStepApplicableTeethLicenseState = 1;
                    if (!ModuleGlobals.DongleActivatorCheckSyncT(11, 0))
                    {
                        ModuleGlobals.ReportDongleCheckFailure();
                        return new List<DentalData.Tooth>();
                    }
                    ModuleGlobals.SelectNextStepApplicableTeethLicenseState = 2;
                }
                else if (ModuleGlobals.SelectNextStepApplicableTeethLicenseState == 1)
                {
                    return new List<DentalData.Tooth>();
                }

                // During an inspection mode the list is returned at the base class priority,
                // without checking the implants.
                if (GetCurrentInspectionModeState(tryTeeth[0].Jaw) != DentalData.InspectionModeState.None)
                    return applicableTeeth;

                // Example: with two implants where one is marked and one is not, the unmarked one
                // returns the list at the base class priority.
                foreach (var tooth in applicableTeeth)
                {
                    var currentImplant = tooth[DentalData.ToothPartType.ImplantForImplantPlanning];
                    if (currentImplant is not null && !currentImplant.GetProcessorsUsed(GetType()))
                        return applicableTeeth;
                }

                // Reached when every implant is marked, or when no tooth has an implant.
                priority = 0;
                return applicableTeeth;
            }

            return new List<DentalData.Tooth>();
        }

        /// <summary>
        /// Uses its own licence state; a failed check forbids every part, a passed one forbids
        /// none.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            // Licence dongle check, done once
            if (ModuleGlobals.SelectNextStepForbiddenPartsLicenseState == 0)
            {
                ModuleGlobals.SelectNextStepForbiddenPartsLicenseState = 1;
                if (!ModuleGlobals.DongleActivatorCheckSyncT(11, 0))
                {
                    ModuleGlobals.ReportDongleCheckFailure();
                    return DentalData.ToothPartTypeCollection.All;
                }
                ModuleGlobals.SelectNextStepForbiddenPartsLicenseState = 2;
            }
            else if (ModuleGlobals.SelectNextStepForbiddenPartsLicenseState == 1)
            {
                return DentalData.ToothPartTypeCollection.All;
            }

            return DentalData.ToothPartTypeCollection.None;
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;

        public override bool IsCriticallyInfluencingOutputData => false;

        public override bool DicomObjectRequiredForProcessor => false;

        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            get
            {
                // True only when no inspection mode is active.
                return (CurrentInspectionModeState != DentalData.InspectionModeState.None) == false;
            }
        }

        /// <summary>
        /// The base class finalizes first, then each applicable tooth's implant is marked as
        /// handled, which lowers later priority to 0.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            // Settings
            foreach (var tooth in ApplicableTeeth)
            {
                var currentImplant = tooth[DentalData.ToothPartType.ImplantForImplantPlanning];
                if (currentImplant is not null)
                    currentImplant.SetProcessorsUsed(GetType());
            }
        }

        /// <summary>
        /// Setting the count to 0 clears the mark left by FinalizeAction.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();
            // Resetting
            foreach (var tooth in ApplicableTeeth)
            {
                var currentImplant = tooth[DentalData.ToothPartType.ImplantForImplantPlanning];
                if (currentImplant is not null)
                    currentImplant.SetProcessorsUsedCount(GetType(), 0);
            }
        }

    }
}
