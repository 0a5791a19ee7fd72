// Stand-in for the CAD host's DentalData.NerveType (the side of a mandibular nerve canal); not the host's code.
namespace DentalData
{
    public enum NerveType
    {
        Left,
        Right,
    }
}
