// Stand-in for the CAD host's configuration (DentalData.Config); not the host's code.
// Settings are plain static properties holding the defaults that their callers imply.
namespace DentalData
{
    public static partial class Config
    {
        public static class ApplicationSettings
        {
            /// <summary>The reconstruction selection step is offered (with its licence module).</summary>
            public static bool ReconstructionSelectionProcessorEnabled { get; set; } = true;

            public static bool SelectNextStepAlwaysApplicable { get; set; }

            public static bool SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningMode { get; set; }

            public static bool PreoperativeRestorativeTreatmentPlanningMode { get; set; }

            public static bool ExoOrthoMode { get; set; }

            /// <summary>A separate waxup scan counts for every reconstruction type, not only for waxups.</summary>
            public static bool DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes { get; set; }
        }
    }
}
