// Stand-in for the CAD host's DentalHelperLib.IProcessorWithWatchDog (a processor whose long
// operations can be watched and cancelled); not the host's code.
using DentalBaseDotNet;

namespace DentalHelperLib
{
    public interface IProcessorWithWatchDog
    {
        AsyncOperationWatchDog WatchDog { get; set; }
    }
}
