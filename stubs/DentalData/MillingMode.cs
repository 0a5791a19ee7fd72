// Stand-in for the CAD host's DentalData.MillingMode (how a restoration's inner surface is milled); not the host's code.
namespace DentalData
{
    public enum MillingMode
    {
        MillStandardized,
        MillSemiCustomPart,
    }
}
