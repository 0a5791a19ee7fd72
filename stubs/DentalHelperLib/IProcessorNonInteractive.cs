// Stand-in for the CAD host's interface of a processor that can run without the user (DentalHelperLib.IProcessorNonInteractive); not the host's code.
namespace DentalHelperLib
{
    public interface IProcessorNonInteractive
    {
        /// <summary>Runs the step's prepare, update and finalize at once.</summary>
        void DoNonInteractivePrepareAndFinalizeAction();
    }
}
