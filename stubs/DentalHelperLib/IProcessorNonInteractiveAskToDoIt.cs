// Stand-in for the CAD host's interface of a non-interactive processor that asks the user first (DentalHelperLib.IProcessorNonInteractiveAskToDoIt); not the host's code.
namespace DentalHelperLib
{
    public interface IProcessorNonInteractiveAskToDoIt
    {
        /// <summary>The key of the question the host asks before running the step; null asks nothing.</summary>
        string IProcessorNonInteractiveAskToDoItKeyword { get; }
    }
}
