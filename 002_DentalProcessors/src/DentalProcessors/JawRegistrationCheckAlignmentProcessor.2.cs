/*
 * Decides whether the jaw alignment check step is offered. It declares jaw scan data as both its
 * input and its modified part, requires no parts, and refuses connection-bar, laser-welded and
 * hybrid-implant reconstructions. GetApplicableTeeth takes the base result and summarizes the
 * registration match data of the jaw. It keeps the teeth only when upper and lower data both
 * exist, the registration processor has been applied, and the duplicate-denture hiding does not
 * apply. Otherwise priority drops to 0 and the list is usually emptied.
 */
using DentalData;
using DentalHelperLib;
using static DentalData.Config;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class JawRegistrationCheckAlignmentProcessor : IProcessor
    {
        public List<ToothPart> PartsShownLastTime;
        /// <summary>
        /// If any setting throws, the half-built processor is disposed before the exception is
        /// rethrown.
        /// </summary>
        public JawRegistrationCheckAlignmentProcessor() : base()
        {
            try
            {
                this.ControlTypeName = "DentalProcessorControls.JawRegistrationCheckAlignmentProcessorControl";
                this.MultithreadAction = false;
                this.JawMovementAllowed = false;
            }

            catch
            {
                this.Dispose(true);
                throw;
            }
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(); //arch data checked separately
        }
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.ConnectionBar | ReconstructionType.LaserWelded | ReconstructionType.HybridImplant);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ScanDataOfJaw);
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var tVRet = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (tVRet != null && tVRet.Count > 0)
            {
                //this processor does need some processing

                //Summarize Data:
                var jaw = tVRet[0].Jaw;
                bool existUpper = false, existLower = false, existProcessorUsed = false;

                // Only the jaw of the first applicable tooth is summarized.
                foreach (var matchingData in JawRegistrationProcessor.GetJawMatchData(jaw))
                {
                    // JawRegistrationProcessor does not know matching data, we need to skip this
                    if (matchingData.IsUnregistered == true)
                    {
                        // An unregistered entry clears both flags and stops the loop, so the final
                        // check fails whatever earlier entries had set.
                        existUpper = false;
                        existLower = false;
                        break;
                    }

                    if (!matchingData.GetProcessorsUsed(this.GetType()))
                    {
                        // Only entries this processor has not yet marked as used can raise the
                        // flag, and only when the registration processor was applied to them at
                        // least once.
                        existProcessorUsed |= matchingData.GetProcessorsUsedCount(typeof(JawRegistrationProcessor)) > 0;
                    }

                    existUpper |= matchingData.IsUpper == true;
                    existLower |= matchingData.IsLower == true;
                }

                if (Config.ApplicationSettings.LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists)
                {
                    // to be absolutely sure that this is only applied on the moving jaw, we use a separate meshdata on the teeth instead of ToothData
                    foreach (var allpart in jaw.AllPartsOfType(ToothPartType.ScanDataOfJaw))
                    {
                        int? readValue;

                        // A missing value reads as 0, and a positive value only counts if matching
                        // data for that jaw exists. Priority 0 set here stays even when the teeth
                        // are returned below.
                        readValue = allpart.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_UpperPending");
                        if (readValue.GetValueOrDefault(0) > 0 && existUpper)
                            priority = 0;

                        readValue = allpart.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_LowerPending");
                        if (readValue.GetValueOrDefault(0) > 0 && existLower)
                            priority = 0;
                    }
                }

                // Both the tooth set's duplicate-denture workflow and the hide setting must be on
                // to suppress the check.
                bool isDuplicateDentureWorkflow = DentalData.ProstheticToothSet.UseDuplicateDentureToothWorkflow(tVRet) == true && Config.ApplicationSettings.DuplicateDentureHideVerifyJawAlignment;

                if (existUpper && existLower && existProcessorUsed && !isDuplicateDentureWorkflow)
                    return tVRet;
                else
                    priority = 0;

                //reset only if 1st execution, interactive processors run multiple times
                if (existUpper && existLower && this.CalculateApplicableTeethForWizard == true && PartsShownLastTime?.Count > 0)
                { }
                else
                { tVRet.Clear(); }

                return tVRet;
            }

            // With no applicable teeth from the base, an empty list is returned.
            return tVRet ?? new List<Tooth>();
        }
    }
}
