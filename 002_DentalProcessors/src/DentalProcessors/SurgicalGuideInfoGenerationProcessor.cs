/*
 * Decides whether the surgical guide output step is offered for a set of teeth, and runs its
 * action lifecycle. GetApplicableTeeth narrows the base result through a chain of jaw-level
 * checks, returning an empty list at the first one that fails. It drops priority to zero once
 * every planning implant has surgical guide output. PrepareAction and CleanupOutputDataManagers
 * reset the per-jaw output manager. UndoAction clears per-implant output flags when the project
 * directory holds no guide files. FinalizeAction records this processor type on the jaw's surgical
 * guide parts. An abort flag set from outside decides wizard auto-accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalHelperLib.SurgicalGuide;

namespace DentalProcessors
{
    /// <summary>
    /// Processor for the generation of surgical guide files
    /// </summary>
    public class SurgicalGuideInfoGenerationProcessor : ImplantPlanningProcessorBase, DentalHelperLib.IResetProcessorUsedCount
    {
        
        /* Constructors */
        public SurgicalGuideInfoGenerationProcessor() : base()
        {
            // Both flags start false, so GetAutoAcceptOnWizardClose returns true until an abort is
            // recorded.
            _savingDataSuccessful = false;
            _hasUserAbotedOutputGeneration = false;

            // DentalProcessors cannot be referenced from DentalProcessorsControl - therefore defined type name as string
            this.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideInfoGenerationProcessorControl";
            
            // dongle
            m_DongleModuleID = DongleActivationModuleID.SurgicalGuideInfoGeneration;
        }

        /* implemented functions */
        public override DentalData.ToothPartTypeCollection GetRequiredParts()
        {
            // Only the surgical guide part type is required; the modified set below is empty.
            return new ToothPartTypeCollection(ToothPartType.SurgicalGuide);
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.ocu acts as a three-state gate. At 0 it becomes 1 and
            // DongleActivatorCheckSyncT runs once. On success it moves to 2 and the empty
            // collection is returned. On failure it stays at 1, so this call and every later one
            // return all part types as forbidden without checking again.
            if (Module1.ocu == 0)
            {
                Module1.ocu = 1;
                if (!Module1.DongleActivatorCheckSyncT(34, 0))
                {
                    Module1.auog();
                    return DentalData.ToothPartTypeCollection.All;
                }
                Module1.ocu = 2;
            }
            else if (Module1.ocu == 1)
            {
                return DentalData.ToothPartTypeCollection.All;
            }

            return new ToothPartTypeCollection();
        }

        public override List<Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> validTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Teeth are returned only in implant planning mode, and only when the first tooth's
            // jaw has planning data. All teeth are judged by that first tooth's jaw.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode == true)
            {
                if ((validTeeth != null) && (validTeeth.Count > 0))
                {
                    Jaw jaw = validTeeth[0].Jaw;

                    if ((validTeeth[0].Jaw != null) && (validTeeth[0].Jaw.ImplantPlanningData != null))
                    {
                        // check for Imported Implant Planning Information
                        if (validTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true)
                        {
                            //check for DiCom object in the respective jaw - for CT-file-based implant planning
                            if (DentalHelperLib.ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() == false)
                            {
                                return new List<Tooth>();
                            }
                        }

                        // This uses the same three-state gate as GetForbiddenParts, but on
                        // Module1.oct. A failure leaves oct at 1, so every later call returns an
                        // empty list.
                        if (Module1.oct == 0)
                        {
                            Module1.oct = 1;
                            if (!Module1.DongleActivatorCheckSyncT(34, 0))
                            {
                                Module1.auog();
                                return new List<Tooth>();
                            }
                            Module1.oct = 2;
                        }
                        else if (Module1.oct == 1)
                        {
                            return new List<Tooth>();
                        }

                        // Each remaining check empties the result on its own: the forced-disabled
                        // setting, insufficient registration information, or no surgical guide
                        // part anywhere on the jaw.
                        if (DentalData.Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled == true)
                        {
                            return new List<Tooth>();
                        }

                        if (!jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow)
                        {
                            return new List<Tooth>();
                        }

                        if (jaw.AllPartsOfType(ToothPartType.SurgicalGuide).Count == 0)
                        {
                            return new List<Tooth>();
                        }

                        // Priority is only lowered here, never raised. Once every planning implant
                        // has surgical guide output, the caller's priority becomes 0 while the
                        // teeth are still returned.
                        if (HasReportBeenCreated())
                        {
                            priority = 0;
                        }

                        // One planning implant at Location without generated output blocks every
                        // tooth. When the jaw has imported planning with precise registration,
                        // this loop never returns early.
                        foreach (Tooth planningTooth in validTeeth)
                        {
                            PlanningImplant planningImplant = planningTooth[ToothPartType.Location] as PlanningImplant;

                            // while there is an unapplied top construction, return no valid teeth.
                            if ((planningImplant != null) && (!planningImplant.IsOutputDataGeneratedForMe) &&
                                (jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true))
                            {
                                return new List<Tooth>();
                            }
                        }

                        return validTeeth;
                    }
                }
            }
            return new List<Tooth>();
        }

        public override Boolean? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // A base result of null or true passes through. The method returns null, not true,
            // when the jaw's surgical guide design accepts the tooth. Every other case, including
            // a base false or a missing jaw or guide data, gives false.
            Boolean? baseResult = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if ((baseResult == null) || (baseResult.Value == true))
            {
                if ((t.Jaw != null) && (t.Jaw.ImplantPlanningData != null) && (t.Jaw.SurgicalGuideData != null) &&
                    (t.Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsApplicableTooth(t) == true))
                {
                    return null;
                }
            }
            return false;
        }

        public static bool HasReportBeenCreated()
        {
            // A null or empty implant list returns false, so an empty plan never counts as
            // reported. Otherwise the result is true only when every implant has surgical guide
            // output generated.
            if ((ImplantPlanningHelper.PlanningImplants != null) && (ImplantPlanningHelper.PlanningImplants.Count > 0))
            {
                foreach (PlanningImplant pi in ImplantPlanningHelper.PlanningImplants)
                {
                    if (!pi.IsSurgicalGuideOutputDataGeneratedForMe)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        

        public override void PrepareAction()
        {
            base.PrepareAction();
            // The output manager is cleared after base preparation, so each run starts from a
            // reset output state for the current jaw.
            CleanupOutputDataManagers();
        }

        public override void UndoAction()
        {
            base.UndoAction();
            
            // The directory check does not depend on pi. So either every planning implant loses
            // its surgical guide output flag, or none does.
            foreach (PlanningImplant pi in DentalHelperLib.ImplantPlanningHelper.PlanningImplants)
            {
               if((SurgicalGuideOutputDataManager.ProjectDirectoryContainsSurgicalGuideFiles == false))
               {
                   pi.IsSurgicalGuideOutputDataGeneratedForMe = false;
               }
           }
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // Usage is recorded only after the base finalization has run.
            this.SetProcessorUsed();
        }

        public void SetProcessorUsed()
        {
            Jaw jaw = this.GetJaw();
            // GetJaw() could also return null (if not configured properly in subclasses)
            ToothPartTypeCollection modifiedPartsNew = new ToothPartTypeCollection(ToothPartType.SurgicalGuide);
            // Marks every surgical guide part on the jaw, not only the teeth the action ran on.
            foreach (ToothPart tp in jaw.AllPartsOfTypes(modifiedPartsNew))
            {
                tp.SetProcessorsUsed(this.GetType());                
            }
        }

        /// <summary>
        /// The count is reset under this.GetType(), so a subclass resets the entry for its own
        /// runtime type rather than for this class.
        /// </summary>
        public virtual void ResetProcessorUsedCountFromExternal(DentalData.Jaw jaw, ToothPartTypeCollection tptobereseted)
        {
            foreach (ToothPart tp in jaw.AllPartsOfTypes(tptobereseted))
            {
                tp.SetProcessorsUsedCount(this.GetType(), 0); // Reset the ProcessorUsed Count from External
            }
        }

        /* properties */
        public DentalHelperLib.SurgicalGuide.SurgicalGuideOutputManager SurgicalGuideOutputDataManager
        {
            get
            {
                // Each read calls Instance again with the jaw current at that moment.
                // CleanupOutputDataManagers therefore fetches the manager twice.
                return DentalHelperLib.SurgicalGuide.SurgicalGuideOutputManager.Instance(this.GetJaw());
            }
        }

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

        public override Boolean DicomObjectRequiredForProcessor
        {
            get
            {
                // Even so, GetApplicableTeeth still refuses teeth when no DICOM object is loaded
                // and the jaw lacks imported planning with precise registration.
                return false; 
            }
        }

        private Boolean _savingDataSuccessful = false;
        public bool SavingDataSuccessful
        {
            get
            {
                return _savingDataSuccessful;
            }
            set
            {
                _savingDataSuccessful = value;
            }
        }

        private bool _hasUserAbotedOutputGeneration = false;
        public bool HasUserAbortedOutputGeneration
        {
            get
            {
                return _hasUserAbotedOutputGeneration;
            }
            set
            {
                _hasUserAbotedOutputGeneration = value;
            }
        }

        public override Boolean? GetAutoAcceptOnWizardClose()
        {
            // Negates the abort flag: a run that was not aborted closes with auto-accept.
            return !HasUserAbortedOutputGeneration;
        }

        public override void CleanupOutputDataManagers()
        {
            // When Instance returns null for the current jaw, the reset is skipped instead of
            // throwing.
            if (SurgicalGuideOutputDataManager!=null)
            {
                SurgicalGuideOutputDataManager.ResetOutputDataManager();
            }
        }
    }
}
