// Stand-in for the CAD host's interface of a non-interactive processor that asks the user with its own message box
// (DentalHelperLib.IProcessorNonInteractiveAskToDoItWithACustomMessageBox); not the host's code.
namespace DentalHelperLib
{
    public interface IProcessorNonInteractiveAskToDoItWithACustomMessageBox : IProcessorNonInteractiveAskToDoIt
    {
        /// <summary>The host asks this before it runs the step: false stops the step, null lets it run.</summary>
        bool? IProcessorNonInteractiveAskToDoItWithCustomMessageBoxNow(System.Windows.Window owningWindow);
    }
}
