// Stand-in for the CAD host's DentalData.ArticulatorSides (the side of an articulator's insert); not the host's
// code. The sources name none of its members.
namespace DentalData
{
    public enum ArticulatorSides
    {
    }
}
