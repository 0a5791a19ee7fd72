// Stand-in for the CAD host's disk cutter edit interface (DentalBaseDotNet.DiskCutterEditInterface); not the host's code.
namespace DentalBaseDotNet
{
    public class DiskCutterEditInterface
    {
    }
}
