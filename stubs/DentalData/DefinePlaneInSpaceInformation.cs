// Stand-in for the CAD host's DentalData.DefinePlaneInSpaceInformation (a plane being defined in the viewer);
// not the host's code. BarProcessor only holds a reference to one.
namespace DentalData
{
    public class DefinePlaneInSpaceInformation
    {
    }
}
