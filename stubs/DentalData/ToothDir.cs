// Stand-in for the CAD host's DentalData.ToothDir (a side of a tooth); not the host's code. Left and Right are the
// patient's sides; Mesial and Distal follow the tooth's mesial axis.
namespace DentalData
{
    public enum ToothDir
    {
        Left,
        Right,
        Mesial,
        Distal,
    }
}
