// Stand-in for the CAD host's service behind IUndoRedoSyncedMetadataService (DentalProcessors.Models.Interface.Services); not the
// host's code. It keeps the values in memory, per store; the host registers it with the service locator.
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalProcessors.Models.Interface.Services
{
    public class UndoRedoSyncedMetadataService : IUndoRedoSyncedMetadataService
    {
        private class Model : IUndoRedoSyncMetadataModel
        {
            public UndoRedoControlInformation UndoRedo { get; set; }

            public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        }

        public IUndoRedoSyncMetadataModel CreateSyncObject(UndoRedoControlInformation undoRedo)
        {
            return new Model { UndoRedo = undoRedo };
        }

        public T GetSyncedValueOrDefault<T>(IUndoRedoSyncMetadataModel model, T defaultValue, string key)
        {
            object value;
            return model != null && model.Values.TryGetValue(key, out value) && value is T t ? t : defaultValue;
        }

        public void SetSyncedValueWithoutSynchronizer<T>(IUndoRedoSyncMetadataModel model, T value, string key)
        {
            if (model != null)
                model.Values[key] = value;
        }
    }
}
