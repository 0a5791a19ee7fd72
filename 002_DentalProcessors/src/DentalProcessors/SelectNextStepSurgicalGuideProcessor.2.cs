/*
 * Decides whether the select-next-step processor is offered for a jaw in implant-planning mode,
 * and sets its priority from the state of the fixation guide flags and whether a surgical guide
 * report exists. Two one-time license checks guard it, and their state lives in shared static
 * fields on Module1 that move from StartedWithoutCheck to Running to Ok. While a state reads
 * Running, the processor reports no applicable teeth. GetApplicableTeeth uses
 * GenerateSurgicalGuideOutputDataCanStart to decide whether undecided fixation flags should set
 * the default priority. GetForbiddenParts has its own license state and returns All until the
 * auto-plan license is confirmed.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class SelectNextStepSurgicalGuideProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Sets the control type, the dongle module and single-threaded action; if any assignment
        /// throws, Dispose(true) runs before the exception is rethrown.
        /// </summary>
        public SelectNextStepSurgicalGuideProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.SelectNextStepImplantPlanningProcessorControl";
                m_DongleModuleID = DentalLicenseModule.ImplantPlanningAutoPlan.ToInt();
                MultithreadAction = false;
            }
            catch
            {
                Dispose(true);

                throw;
            }
        }

        /// <summary>
        /// Both branches end in DisposeUnmanagedResources, because the managed path calls it too;
        /// base.Dispose sits in finally so it runs even if local cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }
                else
                {
                    DisposeUnmanagedResources();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        /// <summary>
        /// This class holds no unmanaged resources of its own, so there is nothing to release here.
        /// </summary>
        private void DisposeUnmanagedResources()
        {
        }

        /// <summary>
        /// Starts from the base selection and keeps it only when implant-planning mode is on and
        /// the first tooth's jaw has both surgical guide and implant planning data; in every other
        /// case it returns an empty list.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (ApplicationSettings.ImplantPlanningMode &&
                applicableTeeth.Count > 0 &&
                applicableTeeth[0].Jaw != null &&
                applicableTeeth[0].Jaw.SurgicalGuideData != null &&
                applicableTeeth[0].Jaw.ImplantPlanningData != null)
            {
                // Runs the implant-planning license check once: the state is set to Running before
                // the check and to Ok after it passes. A failed check leaves the state at Running,
                // so later calls take the Running branch and also return an empty list.
                if (Module1.SelectNextStepImplantPlanningLicenseState == LicenseCheckStates.StartedWithoutCheck)
                {
                    Module1.SelectNextStepImplantPlanningLicenseState = LicenseCheckStates.Running;

                    if (!Module1.DongleActivatorCheckSyncT(DentalLicenseModule.ImplantPlanning, 0))
                    {
                        Module1.DongleActivatorCheckSyncT_NotAuthorized();

                        return new List<Tooth>();
                    }

                    Module1.SelectNextStepImplantPlanningLicenseState = LicenseCheckStates.Ok;
                }
                else if (Module1.SelectNextStepImplantPlanningLicenseState == LicenseCheckStates.Running)
                {
                    return new List<Tooth>();
                }

                // A second, separate one-time check for the auto-plan module follows the same
                // Running/Ok pattern with its own state field.
                if (Module1.SelectNextStepAutoPlanLicenseState == LicenseCheckStates.StartedWithoutCheck)
                {
                    Module1.SelectNextStepAutoPlanLicenseState = LicenseCheckStates.Running;

                    if (!Module1.DongleActivatorCheckSyncT(DentalLicenseModule.ImplantPlanningAutoPlan, 0))
                    {
                        Module1.DongleActivatorCheckSyncT_NotAuthorized();

                        return new List<Tooth>();
                    }

                    Module1.SelectNextStepAutoPlanLicenseState = LicenseCheckStates.Ok;
                }
                else if (Module1.SelectNextStepAutoPlanLicenseState == LicenseCheckStates.Running)
                {
                    return new List<Tooth>();
                }

                Jaw jaw = applicableTeeth[0].Jaw;

                bool isDualJawPlanning = jaw.ImplantPlanningData.IsDualJawPlanning;
                // Tells which jaw or jaws a fixation guide can be built for; the tests below read
                // different flags depending on that answer.
                var jawWhereFixationGuideCanCreated = ImplantPlanningUtilities.GetJawWhereFixationGuideCanCreated(jaw);

                // Priority is reset to the default only when guide output can start and a relevant
                // fixation flag is still null. Example: dual-jaw planning, fixation jaw UpperJaw,
                // moving-jaw flag null gives the default priority.
                if (GenerateSurgicalGuideOutputDataCanStart(jaw))
                {
                    // Set when any of the fixation flags relevant to the jaw where a fixation
                    // guide can be built has not been decided yet (null). For both jaws, it is set
                    // if either the static or the moving flag is null.
                    var atLeasOneFixationFlagUnsetted = false;
                    if (jawWhereFixationGuideCanCreated == JawType.BothJaws)
                    {
                        if (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null ||
                            jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == null)
                        {
                            atLeasOneFixationFlagUnsetted = true;
                        }
                    }
                    else if (jawWhereFixationGuideCanCreated == JawType.LowerJaw)
                    {
                        atLeasOneFixationFlagUnsetted = jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null;
                    }

                    // && binds tighter than ||, so this is three alternatives: upper jaw in dual
                    // planning checks the moving-jaw flag, upper jaw in single planning checks the
                    // static-jaw flag, or the flag from the block above.
                    if (isDualJawPlanning && jawWhereFixationGuideCanCreated == JawType.UpperJaw && jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == null ||
                        !isDualJawPlanning && jawWhereFixationGuideCanCreated == JawType.UpperJaw && jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null ||
                        atLeasOneFixationFlagUnsetted == true)
                    {
                        priority = DentalProcessorInfo.DefaultPriorityIfNotSetInfile;  // Default priority
                    }
                }

                // Runs after the block above, so a priority of 0 set here overrides the default
                // priority. The fixation flags are initialised first, and priority drops to 0 only
                // while no surgical guide report exists.
                if (DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.DefaultFixationGuideWorkflowOption > 0)
                {
                    ImplantPlanningUtilities.SetupFixationGuideCreationFlagsIfNotAlreadyDone(jaw);

                    if (!SurgicalGuideInfoGenerationProcessor.HasReportBeenCreated())
                    {
                        priority = 0;
                    }
                }

                return applicableTeeth;
            }

            return new List<Tooth>();
        }

        /// <summary>
        /// Uses its own license state field. While the check is Running or has failed, every part
        /// type is forbidden; after it passes, none are.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.SelectNextStepForbiddenPartsAutoPlanLicenseState == LicenseCheckStates.StartedWithoutCheck)
            {
                Module1.SelectNextStepForbiddenPartsAutoPlanLicenseState = LicenseCheckStates.Running;

                if (!Module1.DongleActivatorCheckSyncT(DentalLicenseModule.ImplantPlanningAutoPlan, 0))
                {
                    Module1.DongleActivatorCheckSyncT_NotAuthorized();

                    return ToothPartTypeCollection.All;
                }

                Module1.SelectNextStepForbiddenPartsAutoPlanLicenseState = LicenseCheckStates.Ok;
            }
            else if (Module1.SelectNextStepForbiddenPartsAutoPlanLicenseState == LicenseCheckStates.Running)
            {
                return ToothPartTypeCollection.All;
            }

            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Takes only the jaw part as input.
            return new ToothPartTypeCollection(ToothPartType.Jaw);
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // The step is never accepted automatically when the wizard closes.
            return false;
        }

        public override void UndoAction()
        {
            base.UndoAction();
        }

        /// <summary>
        /// Accepting this step does not set the jaw's need-save-scene flag.
        /// </summary>
        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;

        /// <summary>
        /// True only when drill guides are supported, no report exists yet and the TargetSplint
        /// count matches the planned jaws. Example: BothJaws needs exactly 2 splints and any other
        /// selection needs exactly 1, so 0 or 3 splints give false.
        /// </summary>
        public bool GenerateSurgicalGuideOutputDataCanStart(Jaw jaw)
        {
            if (jaw != null &&
                jaw.ImplantPlanningData != null &&
                DentalProcessorDLL.DrillGuideSupported)
            {
                var targetSplintCount = jaw.AllPartsOfType(ToothPartType.TargetSplint).Count;

                return targetSplintCount > 0 && !SurgicalGuideInfoGenerationProcessor.HasReportBeenCreated() &&
                       (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BothJaws ?
                           targetSplintCount == 2 :
                           targetSplintCount == 1);
            }

            return false;
        }

        public override bool IsCriticallyInfluencingOutputData => false;

        public override bool DicomObjectRequiredForProcessor => false;

        public override bool IsAvailableInSurgicalGuideStandaloneMode => true;
    }
}
