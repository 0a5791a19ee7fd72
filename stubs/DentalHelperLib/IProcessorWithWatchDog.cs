// Stand-in for the CAD host's interface of a processor that reports to a watchdog (DentalHelperLib.IProcessorWithWatchDog); not the host's code.
using DentalBaseDotNet;

namespace DentalHelperLib
{
    public interface IProcessorWithWatchDog
    {
        AsyncOperationWatchDog WatchDog { get; set; }
    }
}
