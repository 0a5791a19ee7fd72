// Stand-in for the CAD host's DentalHelperLib.UndoRedoActionEventHandler (an undo or redo step was taken); not the host's code.
namespace DentalHelperLib
{
    public delegate void UndoRedoActionEventHandler(UndoRedoControlInformation sender, bool undoFailed_otherwise_redo_failed);
}
