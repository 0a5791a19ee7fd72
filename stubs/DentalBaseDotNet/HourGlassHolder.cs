// Stand-in for the CAD host's DentalBaseDotNet.HourGlassHolder: the wait cursor holder under the kernel's name;
// not the host's code. It hands on to DentalGUIHelper.HourGlassHolder.
namespace DentalBaseDotNet
{
    public class HourGlassHolder : DentalGUIHelper.HourGlassHolder
    {
    }
}
