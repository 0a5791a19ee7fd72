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

            /// <summary>The application runs as the implant planning program.</summary>
            public static bool ImplantPlanningMode { get; set; }

            /// <summary>The application may listen for HTTP requests (implant positions from outside).</summary>
            public static bool HttpdListenSupported { get; set; }
        }
    }
}
