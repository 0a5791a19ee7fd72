/*
 * Decides whether the jaw alignment check step is offered, declaring the jaw as its input, the
 * jaw's scan data as what it modifies, and full anatomy as a forbidden reconstruction type.
 * GetApplicableTeeth starts from the base result and walks the registration match data of the
 * first tooth's jaw. It keeps the teeth only when both an upper and a lower scan are present, none
 * is unregistered, a JawRegistrationProcessor has been used, and the duplicate denture hide
 * setting does not apply. PartsShownLastTime is read there to keep the step in the wizard when it
 * was populated.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class JawRegistrationCheckAlignmentProcessor : IProcessor
    {
        /// <summary>
        /// When non-empty and the wizard is calculating, teeth with both jaws matched stay
        /// applicable even if the other conditions fail.
        /// </summary>
        public List<ToothPart> PartsShownLastTime = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public JawRegistrationCheckAlignmentProcessor()
            :base()
        {
            ControlTypeName = "DentalProcessorControls.JawRegistrationCheckAlignmentProcessorControl";
            MultithreadAction = false;
            JawMovementAllowed = false;
        }

        /// <summary>
        /// Get modified parts
        /// </summary>
        /// <returns>modified parts</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        /// <summary>
        /// Get required parts
        /// </summary>
        /// <returns>required parts</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

		/// <summary>
		/// Returns the list of forbidden reconstruction types
		/// </summary>
		/// <returns>forbidden reconstruction types</returns>
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
			return new ReconstructionTypeCollection(ReconstructionType.FullAnatomy);
		}

        /// <summary>
        /// Get input parts
        /// </summary>
        /// <returns>input parts are the jaw</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Jaw);
        }

        /// <summary>
        /// Get applicable teeth
        /// </summary>
        /// <param name="tryTeeth">Given teeth are not applicable, others maybe</param>
        /// <param name="priority">priority</param>
        /// <returns>Applicable teeth</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // All checks use the jaw of the first tooth only, so the teeth are assumed to share
            // one jaw.
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (teeth != null && teeth.Count>0)
            {                
                Jaw jaw = teeth[0].Jaw;
                bool bUpper = false;
                bool bLower = false;                
                bool bContainsJawRegistrationProcessor = false;
                foreach (ToothPart match in JawRegistrationProcessor.GetJawMatchData(jaw, null, null))
                {
					// One unregistered match clears both flags and ends the loop, so the step is
					// hidden no matter what the other matches hold.
					if (match.IsUnregistered == true)
					{
						bLower = false;
						bUpper = false;
						break;
					}
					//check if there is any jawregistration procesor
					if (match.GetProcessorsUsed(GetType()) == false)
						bContainsJawRegistrationProcessor |= match.GetProcessorsUsedCount(typeof(JawRegistrationProcessor)) > 0;
                    if (match.IsUpper == true)
                        bUpper = true;
                    if (match.IsLower == true)
                        bLower = true;                    
                }

                //BiteRegister files aber noch nicht bearbeitet 
                if (ApplicationSettings.LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists)
                {
                    foreach (ToothPart part in jaw.AllPartsOfType(ToothPartType.Jaw))
                    {
                        // A pending count above zero lowers the priority only when a scan of that
                        // jaw side was found. The lowered value matters only on the early return,
                        // because every later path sets priority to 0 anyway.
                        var upper = part.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_UpperPending");
                        if (upper != null && upper > 0 && bUpper)
                            priority = 0;
                        var down = part.GetMeshData_Int("LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists_LowerPending");
                        if ((down != null && down > 0 && bLower))
                            priority = 0;
                    }
                }
                // The result is nullable, and only an explicit true counts toward hiding.
                bool? bSingleJawPluginMode = ProstheticToothSet.UseDuplicateDentureToothWorkflow(teeth);
                bool bHide = (bSingleJawPluginMode == true && ApplicationSettings.DuplicateDentureHideVerifyJawAlignment);


                if ((bLower && bUpper) && bContainsJawRegistrationProcessor && !bHide)
                    return teeth;

                // Every path that reaches here has priority 0, whether the teeth list is kept or
                // cleared.
                priority = 0;
                //if the wizard is applying more than one processor, then we maintain it visible
                if (bLower && bUpper &&
					CalculateApplicableTeethForWizard == true
                    &&  PartsShownLastTime != null
                    && PartsShownLastTime.Count>0)
                {
                }
                else
                    teeth.Clear();
                return teeth;
            }
            // When the base finds no teeth, an empty list is returned.
            return new List<Tooth>();
        }
    }
}
