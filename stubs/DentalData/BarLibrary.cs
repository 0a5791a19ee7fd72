// Stand-in for the CAD host's DentalData.BarLibrary (a bar and attachment library); not the host's code.
// BarProcessor only holds a reference to one.
namespace DentalData
{
    public class BarLibrary
    {
    }
}
