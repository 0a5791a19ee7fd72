// Stand-in for the CAD host's DentalData.ImplantPlanning.ViewerObjectMouseColliders (which of the
// planning's extra objects a step lets the mouse pick); not the host's code. Members: the names the
// sources use.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public enum ViewerObjectMouseColliders
        {
            None,
            BoneDensityReferenceDefinitionProcessorMouseColliders,
            ImplantPositioningProcessorMouseColliders,
            JawPlaneProcessorMouseColliders,
            JawRidgeDefinitionProcessorMouseColliders,
            MandibularCanalDefinitionProcessorMouseColliders,
            RegisterDicomProcessorMouseColliders,
        }
    }
}
