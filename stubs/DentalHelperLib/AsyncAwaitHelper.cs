// Stand-in for the CAD host's helper that runs a processor's work in the background (the object
// behind IProcessor.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun); not the host's code.
// Nothing runs in the background here: it keeps the watchdog of the run.
using DentalBaseDotNet;

namespace DentalHelperLib
{
    public class AsyncAwaitHelper
    {
        /// <summary>The watchdog of the run (cancel request, progress).</summary>
        public AsyncOperationWatchDog WatchDog { get; set; }
    }
}
