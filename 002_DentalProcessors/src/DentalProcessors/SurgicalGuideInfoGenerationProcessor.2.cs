using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalHelperLib.SurgicalGuide;

namespace DentalProcessors
{
    /// <summary>
    /// Step that prepares surgical guide output for planned implants; it changes no tooth parts
    /// itself, so its used counts can be reset from outside.
    /// </summary>
    public class SurgicalGuideInfoGenerationProcessor : ImplantPlanningProcessorBase, IResetProcessorUsedCount
    {
        private bool _savingDataSuccessful;
        private bool _hasUserAbotedOutputGeneration;

        public SurgicalGuideInfoGenerationProcessor()
        {
            _savingDataSuccessful = false;
            _hasUserAbotedOutputGeneration = false;

            try
            {
                ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideInfoGenerationProcessorControl";
                // Module 34 must match the id checked in GetForbiddenParts and GetApplicableTeeth.
                m_DongleModuleID = 34;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new(ToothPartType.OutputPlanningDataSupportedImplant);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // An empty collection means nothing is modified, although the implant parts above are
            // still required.
            return new ToothPartTypeCollection(); // Modifies nothing in the mandible or teeth, yet still needs the above-mentioned parts.
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Config.Dongles.DongleActivatorCheckSyncT(34))
                return new ToothPartTypeCollection();
            else
                return ToothPartTypeCollection.All;
        }

        /// <summary>
        /// Offered only in implant planning mode, with scans or imported precise registration, a
        /// licence, precise registration and at least one output-capable implant; otherwise an
        /// empty list is returned.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // only visible in implant planning
            if (ApplicationSettings.ImplantPlanningMode && applicableTeeth.Count > 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null)
            {
                // do not allow the processor if there are no dicom scans available / loaded
                if ((applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false)
                    || ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                {
                    // Without the module 34 licence the step is hidden even when scans and
                    // registration are present.
                    if (Config.Dongles.DongleActivatorCheckSyncT(34))
                    {
                        if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                            return new List<Tooth>();

                        Jaw jaw = applicableTeeth[0].Jaw;

                        // do not allow the processor if the jaw does not feature registration information
                        if (!jaw.ImplantPlanningData.HasPreciseRegistration)
                            return new List<Tooth>();

                        // stop if there aren't any implants available
                        if (jaw.AllPartsOfType(ToothPartType.OutputPlanningDataSupportedImplant).Count == 0)
                            return new List<Tooth>();

                        // Jaw bones are needed only when a fixation guide is requested for the
                        // static or the moving jaw; a null request counts as not requested.
                        if (jaw.SurgicalGuideData is not null)
                        {
                            if ((jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw ?? false)
                                || (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw ?? false))
                            {
                                // stop if there aren't any jaw bones to attach to available
                                if (jaw.AllPartsOfType(ToothPartType.JawBone).Count == 0)
                                    return new List<Tooth>();
                            }
                        }

                        // demote processor if the outputs already were generated
                        if (HasReportBeenCreated())
                            priority = 0;

                        // require that the output data of the implants has been generated
                        foreach (var tooth in applicableTeeth)
                        {
                            // the indexer returns the implant of the tooth, if available
                            var implant = tooth[ToothPartType.Implant];
                            // An implant whose output data is still missing blocks the step,
                            // unless the planning was imported with precise registration.
                            if (implant != null && !implant.IsOutputDataGeneratedForMe)
                            {
                                // imported planning information with precise registration is accepted
                                if (!(jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false))
                                    return new List<Tooth>();
                            }
                        }

                        // return teeth for further processing
                        return applicableTeeth;
                    }
                }
            }
            // Reached when any outer condition fails, including a missing licence.
            return new List<Tooth>();
        }

        /// <summary>
        /// Returns whether a report has been created or not
        /// </summary>
        /// <returns></returns>
        public static bool HasReportBeenCreated()
        {
            // no implants yet, keep processor promoted
            if (ImplantPlanningHelper.PlanningImplants == null || ImplantPlanningHelper.PlanningImplants.Count == 0)
                return false;

            // check every planning implant
            foreach (PlanningImplant pi in ImplantPlanningHelper.PlanningImplants)
            {
                // surgical guide output not yet generated, keep processor promoted
                if (!pi.IsSurgicalGuideOutputDataGeneratedForMe)
                    return false;
            }

            // output generated for all implants, demote processor
            return true;
        }

        /// <summary>
        /// Output managers are reset on every entry so results from an earlier run are not reused.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            // cleanup
            CleanupOutputDataManagers();
        }

        public override void UndoAction()
        {
            base.UndoAction();

            // When the Surgical Guide processor is re-enabled by dongle state change,
            // the output version is still set. If you do not reset these, the surgical guide processor is not callable.
            foreach (PlanningImplant pi in ImplantPlanningHelper.PlanningImplants)
            {
                // The flag is cleared only when no surgical guide files remain in the project
                // directory, so output still on disk keeps its implants marked as generated.
                if (!SurgicalGuideOutputDataManager.ProjectDirectoryContainsSurgicalGuideFiles)
                {
                    pi.IsSurgicalGuideOutputDataGeneratedForMe = false;
                }
            }
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // Marking parts as used here is what ResetProcessorUsedCountFromExternal later sets
            // back to zero.
            SetProcessorUsed();
        }

        public void SetProcessorUsed()
        {
            Jaw jaw = GetJaw();

            // Mark all implants and jaw bones as used
            ToothPartTypeCollection toothPartTypeCollection = new(ToothPartType.OutputPlanningDataSupportedImplant, ToothPartType.JawBone);

            // Throws if GetJaw returns null, since the jaw is used without a check.
            foreach (ToothPart i in jaw.AllPartsOfTypes(toothPartTypeCollection))
            {
                i.SetProcessorsUsed(GetType());
            }
        }

        /// <summary>
        /// This overridden method resets the processor used counts starting from the jaw level
        /// This is required for this processor because all the parts changes are done in the backgroud, without showing the modification in the CAD window
        /// </summary>
        /// <param name="jaw"></param>
        /// <param name="tptobereseted"></param>
        public virtual void ResetProcessorUsedCountFromExternal(Jaw jaw, ToothPartTypeCollection tptobereseted)
        {
            // Reset all modified parts used counts to 0
            foreach (ToothPart toothpart in jaw.AllPartsOfTypes(tptobereseted))
                toothpart.SetProcessorsUsedCount(GetType(), 0);
        }

        /// <summary>
        /// A manager instance is fetched for the current jaw on every access, so null-conditional
        /// callers must cope with a missing jaw.
        /// </summary>
        public SurgicalGuideOutputManager SurgicalGuideOutputDataManager => SurgicalGuideOutputManager.Instance(GetJaw());

        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }

        public bool SavingDataSuccessful { get => _savingDataSuccessful; set => _savingDataSuccessful = value; }

        public bool HasUserAbortedOutputGeneration { get => _hasUserAbotedOutputGeneration; set => _hasUserAbotedOutputGeneration = value; }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // An aborted generation is never auto-accepted when the wizard closes; any other
            // outcome is.
            return !HasUserAbortedOutputGeneration;
        }

        public override void CleanupOutputDataManagers()
        {
            SurgicalGuideOutputDataManager?.ResetOutputDataManager();
        }
    }
}
