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

            /// <summary>Abutment matching may run on a tooth that already has an abutment bottom.</summary>
            public static bool AbutmentMatchingAllowWithExistingBottom { get; set; }

            /// <summary>The newer scan-abutment matching step is used instead of this one.</summary>
            public static bool AbutmentMarkerProcessorUseNewProcessor { get; set; }

            /// <summary>The application runs as implant planning.</summary>
            public static bool ImplantPlanningMode { get; set; }

            /// <summary>Abutment matching may run on a tooth with a planned implant (outside implant planning).</summary>
            public static bool AbutmentMatchingAllowedWithExistingPlanningImplant { get; set; } = true;

            /// <summary>Implant library entries may have angulated screw channels.</summary>
            public static bool ImplantLibraryAllowScrewChannelAngles { get; set; } = true;

            /// <summary>The implant reference may always be registered by hand afterwards.</summary>
            public static bool SupportImplantReferenceAlwaysAllowManualPostRegistration { get; set; }

            /// <summary>The post marker step offers only implant library entries of the endo crown post type.</summary>
            public static bool EndoCrownPostMarkerFilterImplantLibraryType { get; set; }

            /// <summary>Endo crown posts may be placed from a scan marker.</summary>
            public static bool PermitEndoCrownScanMarker { get; set; }

            /// <summary>Endo crowns may be designed.</summary>
            public static bool PermitEndoCrownDesign { get; set; }

            /// <summary>How long the abutment validation shows its temporary objects (milliseconds).</summary>
            public static int AbutmentValidationVisualizationMilliseconds { get; set; } = 5000;
        }
    }
}
