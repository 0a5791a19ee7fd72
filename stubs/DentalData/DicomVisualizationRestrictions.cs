// Stand-in for the CAD host's DentalData.DicomVisualizationRestrictions (the DICOM visualization
// modes each planning step disables, as bit masks); not the host's code. No mode is drawn here, so
// no step disables one.
namespace DentalData
{
    public static class DicomVisualizationRestrictions
    {
        public const int NoRestrictions = 0;

        public const int BoneDensityReferenceDefinitionProcessorRestrictions = NoRestrictions;

        public const int DeleteImplantProcessorRestrictions = NoRestrictions;

        public const int RegisterDicomProcessorRestrictions = NoRestrictions;

        public const int ImplantPositioningProcessorRestrictions = NoRestrictions;

        public const int LoadBridgeModelsForBackwardPlanningProcessorRestrictions = NoRestrictions;

        public const int CorrectPlacementForBackwardPlanningProcessorRestrictions = NoRestrictions;
    }
}
