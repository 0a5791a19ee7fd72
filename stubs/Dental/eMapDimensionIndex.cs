// Stand-in for the CAD host's Dental.eMapDimensionIndex (the dimensions of a texture map); not the host's code.
namespace Dental
{
    public enum eMapDimensionIndex
    {
        U_S,
        V_T,
        W_R,
    }
}
