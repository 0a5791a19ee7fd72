// Stand-in for the CAD host's DentalData.SurgicalGuideData.SurgicalGuideWorkflows (the workflows of a
// surgical guide case); not the host's code. The names are those the sources use.
namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public enum SurgicalGuideWorkflows
        {
            undefined = 0, None = undefined,
            SGStandaloneWorkflow,
            CombinationalWorkflow,
            CombinedProcessing,
            SeparateProcessingForMovingJaw,
            ScanCroppingAndImplantPlanning,
            WorkflowOmnicam,
            DeltaGuide,
            OriginalGuide,
            CsgWorkflow,
            Denture,
            FixationGuideFreeform,
            UnsupportedWorkflow,
            Invalid,
        }
    }
}
