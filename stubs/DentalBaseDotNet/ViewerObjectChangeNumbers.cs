// Stand-in for the CAD host's DentalBaseDotNet.ViewerObjectChangeNumbers (the change counters of an
// object at one moment); not the host's code.
namespace DentalBaseDotNet
{
    public class ViewerObjectChangeNumbers
    {
    }
}
