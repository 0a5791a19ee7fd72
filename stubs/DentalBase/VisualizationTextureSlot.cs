// Stand-in for the CAD host's DentalBase.VisualizationTextureSlot (the texture slots of a viewer object); not the host's code.
// Members: every name the sources use.
namespace DentalBase
{
    public enum VisualizationTextureSlot
    {
        Default,
        Thickness,
    }
}
