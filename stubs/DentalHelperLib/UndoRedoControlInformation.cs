// Stand-in for the CAD host's undo/redo state of a processor control (DentalHelperLib.UndoRedoControlInformation); not the host's code.
using System;

namespace DentalHelperLib
{
    public class UndoRedoControlInformation : IDisposable
    {
        public void Dispose()
        {
        }

        /// <summary>How an undo treats the state not yet stored as a step.</summary>
        public enum UndoActionStoreExistingNonSavedStateMode
        {
            Automatic,
        }

        /// <summary>Takes back the last recorded step; false when there is none (the stand-in records no steps).</summary>
        public bool? UndoAction(UndoActionStoreExistingNonSavedStateMode mode)
        {
            return false;
        }
    }
}
