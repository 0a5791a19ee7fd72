/*
 * Snapshots each tooth part's texture material mode and texture override flag for one channel into
 * a public list; explicit disposal and the finalizer both end in Cleanup.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors {
  public partial class TextureModeBackup : IDisposable {
    public TextureModeBackup(List<ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel) {
        @params = new();
        m_selectedPartsOnlyTextureChannel = selectedPartsOnlyTextureChannel;
        foreach(ToothPart? part in allPartsToModify) {
            // Null entries are skipped, so @params can hold fewer entries than the input list.
            if(part is not null) {
                @params.Add(new(part, part.GetTextureMaterialMode(selectedPartsOnlyTextureChannel), part.GetMaterialOverrideForTextures(selectedPartsOnlyTextureChannel)));
            }
        }

    }
    public readonly List<Tuple<ToothPart, TextureMaterialMode, bool>> @params;

    public int m_selectedPartsOnlyTextureChannel;

    ~TextureModeBackup() {
      Dispose(false);
    }

    protected virtual void Dispose(bool bDisposing) {
      // Both branches reach Cleanup; only the managed path goes through DisposeManaged.
      if (bDisposing)
        DisposeManaged();
      else
        Cleanup();
    }

    public void Dispose() {
      this.Dispose(true);
      // Cleanup has already run here, so suppressing the finalizer keeps it from running a second
      // time.
      GC.SuppressFinalize((object) this);
    }

    private void DisposeManaged() {
      Cleanup();
    }

  }

}
