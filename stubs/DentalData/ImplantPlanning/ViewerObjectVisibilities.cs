// Stand-in for the CAD host's DentalData.ImplantPlanning.ViewerObjectVisibilities (which of the
// planning's extra objects a step shows); not the host's code. Members: the names the sources use.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public enum ViewerObjectVisibilities
        {
            None,
            VisibleInSelectDICOMAlignmentWorkflowProcessor,
            BoneDensityReferenceDefinitionProcessorVisibilities,
            ChangeImplantTypeProcessorVisibilities,
            CorrectPlacementForBackwardPlanningProcessorVisibilities,
            ImplantPositioningProcessorVisibilities,
            JawPlaneProcessorVisibilities,
            JawRidgeDefinitionProcessorVisibilities,
            LoadBridgeModelsForBackwardPlanningProcessorVisibilities,
            LoadSingleToothmodelForBackwardPlanningProcessorVisibilities,
            MandibularCanalDefinitionProcessorVisibilities,
            RegisterDicomProcessorVisibilities,
            VisibleInEditMeshForImplantPlanningProcessor,
            VisibleInFreeformSurgicalGuideProcessor,
            VisibleInVirtualToothExtractionProcessor,
        }
    }
}
