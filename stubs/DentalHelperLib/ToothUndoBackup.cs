// Stand-in for the CAD host's backup of one tooth in a processor's undo backup (what ProcessorUndoBackup.GetBackup
// returns); not the host's code. It holds the parts the tooth had when the backup was stored.
using System.Collections.Generic;
using DentalData;

namespace DentalHelperLib
{
    public class ToothUndoBackup
    {
        public ToothUndoBackup(List<ToothPart> parts)
        {
            PartsInThisBackup = parts;
        }

        public List<ToothPart> PartsInThisBackup { get; }
    }
}
