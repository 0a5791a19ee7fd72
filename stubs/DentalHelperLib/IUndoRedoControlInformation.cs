// Stand-in for the CAD host's undo/redo interface (DentalHelperLib.IUndoRedoControlInformation); not the host's code.
namespace DentalHelperLib
{
    public interface IUndoRedoControlInformation
    {
    }
}
