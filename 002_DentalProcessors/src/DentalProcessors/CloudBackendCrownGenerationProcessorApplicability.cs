using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Which teeth the cloud backend makes the crown for, and with which priority.
    /// </summary>
    public partial class CloudBackendCrownGenerationProcessor
    {
        /// <summary>
        /// The default rule decides; a tooth that waits for its abutment markers is not
        /// applicable. An applicable tooth gets a high priority, whether it holds one of the modified
        /// parts already or not (UseHighPriorityIfNoModifiedPartIsNotPresent is false), 0 otherwise.
        /// The flags tell whether margin detection
        /// may trigger the generation for the tooth (instead of the wizard's click) and whether it
        /// waits for the abutment markers.
        /// </summary>
        public virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority, ref bool triggeredFromMarginDetection, ref bool postponedUntilAbutmentMarkerDefinitionDone)
        {
            triggeredFromMarginDetection = AllowCloudBackendCrownGenerationAllowTriggerFromMarginDetectionReplacesWizardClick(t) == true;
            postponedUntilAbutmentMarkerDefinitionDone = DoPostponedUntilAbutmentMarkerDefinitionDone(t);
            if (postponedUntilAbutmentMarkerDefinitionDone)
                return false;
            bool? applicable = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            toothPriority = applicable != false ? HighPriority : 0;
            return applicable;
        }
    }
}
