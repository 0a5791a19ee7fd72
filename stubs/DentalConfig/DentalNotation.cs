// Stand-in for the CAD host's DentalConfig.DentalNotation (tooth numbering systems); not the host's code.
namespace DentalConfig
{
    public enum DentalNotation
    {
        FDI,
        Universal,
        Palmer
    }
}
