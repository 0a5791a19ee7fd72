// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IUndoRedoSyncMetadataModel (the store of values that
// IUndoRedoSyncedMetadataService keeps for one undo information); not the host's code.
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalProcessors.Models.Interface.Services
{
    public interface IUndoRedoSyncMetadataModel
    {
        /// <summary>The undo information the values belong to.</summary>
        UndoRedoControlInformation UndoRedo { get; }

        /// <summary>The values by key.</summary>
        Dictionary<string, object> Values { get; }
    }
}
