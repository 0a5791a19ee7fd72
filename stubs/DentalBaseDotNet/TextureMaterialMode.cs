// Stand-in for the CAD host's DentalBaseDotNet.TextureMaterialMode (how a texture slot is mixed into
// the object's material); not the host's code. Members: every name the sources use.
namespace DentalBaseDotNet
{
    public enum TextureMaterialMode
    {
        Diffuse,
        UsePerViewerCustomArea,
        ON_TOP_OF_VERTEX_COLOR_AND_MULTIPLY_WITH_VERTEX_ALPHA,
        TMM_MULTIPLYTOSOURCEALPHA,
        TextureMaterialMix2,
    }
}
