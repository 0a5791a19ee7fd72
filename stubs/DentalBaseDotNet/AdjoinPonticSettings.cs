// Stand-in for the CAD host's settings of the pontic adjoin algorithm (DentalBaseDotNet.AdjoinPonticSettings); not the host's code.
namespace DentalBaseDotNet
{
    public class AdjoinPonticSettings
    {
    }
}
