using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The feature flags of this library. Each is a licence question: a feature is allowed only
    /// when the licence grants it.
    /// </summary>
    public static class DentalProcessorDLL
    {
        public static bool DentalCADAllowed => DongleChecks.IsFeatureLicensed(nameof(DentalCADAllowed));

        public static bool PreoperativeRestorativePlanningSupported => DongleChecks.IsFeatureLicensed(nameof(PreoperativeRestorativePlanningSupported));

        public static bool OrthoVirtualSetupAllowed => DongleChecks.IsFeatureLicensed(nameof(OrthoVirtualSetupAllowed));

        public static bool OrthoStudyModelAllowed => DongleChecks.IsFeatureLicensed(nameof(OrthoStudyModelAllowed));

        public static bool NestingInCADSupported => DongleChecks.IsFeatureLicensed(nameof(NestingInCADSupported));

        public static bool ImplantTypeSubstructureScanAllowed => DongleChecks.IsFeatureLicensed(nameof(ImplantTypeSubstructureScanAllowed));

        public static bool StudyModelAllowed => DongleChecks.IsFeatureLicensed(nameof(StudyModelAllowed));

        public static bool MockupToothAllowed => DongleChecks.IsFeatureLicensed(nameof(MockupToothAllowed));

        public static bool NestingSupported => DongleChecks.IsFeatureLicensed(nameof(NestingSupported));

        public static bool SolverenOrthoSupported => DongleChecks.IsFeatureLicensed(nameof(SolverenOrthoSupported));

        public static bool OrthoBracketsAllowed => DongleChecks.IsFeatureLicensed(nameof(OrthoBracketsAllowed));

        public static bool NestingQueueSupported => DongleChecks.IsFeatureLicensed(nameof(NestingQueueSupported));

        public static bool ExoOrthoSupported => DongleChecks.IsFeatureLicensed(nameof(ExoOrthoSupported));

        public static bool DrillGuideSupported => DongleChecks.IsFeatureLicensed(nameof(DrillGuideSupported));

        public static bool ThimbleSuperstructureAllowed => DongleChecks.IsFeatureLicensed(nameof(ThimbleSuperstructureAllowed));

        public static bool ModelCreatorAllowed => DongleChecks.IsFeatureLicensed(nameof(ModelCreatorAllowed));

        public static bool SmileDesignSupported => DongleChecks.IsFeatureLicensed(nameof(SmileDesignSupported));

        public static bool HasMergePartsToWaxupDongle => DongleChecks.IsFeatureLicensed(nameof(HasMergePartsToWaxupDongle));

        public static bool AbutmentMarkerAllowed => DongleChecks.IsFeatureLicensed(nameof(AbutmentMarkerAllowed));
    }
}
