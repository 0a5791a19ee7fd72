// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IUndoRedoSyncedMetadataService (values a step keeps
// with its undo information, so that undo and redo bring them back with the parts); not the host's code.
using DentalHelperLib;

namespace DentalProcessors.Models.Interface.Services
{
    public interface IUndoRedoSyncedMetadataService
    {
        /// <summary>A new store of values that belongs to the undo information.</summary>
        IUndoRedoSyncMetadataModel CreateSyncObject(UndoRedoControlInformation undoRedo);

        /// <summary>The value kept under the key, or the default when none is kept.</summary>
        T GetSyncedValueOrDefault<T>(IUndoRedoSyncMetadataModel model, T defaultValue, string key);

        /// <summary>Keeps the value under the key (no undo step is made for it).</summary>
        void SetSyncedValueWithoutSynchronizer<T>(IUndoRedoSyncMetadataModel model, T value, string key);
    }
}
