// Stand-in for the CAD host's undo/redo state of a processor control (DentalHelperLib.UndoRedoControlInformation); not the host's code.
using System;

namespace DentalHelperLib
{
    public class UndoRedoControlInformation : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
