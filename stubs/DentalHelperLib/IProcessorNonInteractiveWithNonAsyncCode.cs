// Stand-in for the CAD host's interface of a processor that runs without the user and without a worker thread
// (DentalHelperLib.IProcessorNonInteractiveWithNonAsyncCode); not the host's code.
namespace DentalHelperLib
{
    public interface IProcessorNonInteractiveWithNonAsyncCode : IProcessorNonInteractive
    {
    }
}
