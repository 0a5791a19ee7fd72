// Stand-in for the CAD host's DentalProcessors.Models.Interface.IAutoArticulatorProcessor (the automatic articulator
// step another step may run); not the host's code.
namespace DentalProcessors.Models.Interface
{
    public interface IAutoArticulatorProcessor
    {
        void UndoAction();
    }
}
