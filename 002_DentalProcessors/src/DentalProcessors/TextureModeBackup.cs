/*
 * Snapshots, for each tooth part, the texture material mode and the texture material override flag
 * on one texture channel, then calls RestoreTextureModes when disposed or finalized. Create it
 * before changing those settings and dispose it afterwards, for example in a using block.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public partial class TextureModeBackup : IDisposable
    {
        /// <summary>
        /// Each tuple is (part, mode read at construction, override flag read at construction).
        /// </summary>
        public readonly List<Tuple<DentalData.ToothPart, DentalBaseDotNet.TextureMaterialMode, bool>> @params;
        public int m_selectedPartsOnlyTextureChannel;

        public TextureModeBackup(List<DentalData.ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel)
        {
            @params = new List<Tuple<DentalData.ToothPart, DentalBaseDotNet.TextureMaterialMode, bool>>();
            m_selectedPartsOnlyTextureChannel = selectedPartsOnlyTextureChannel;
            foreach (var part in allPartsToModify)
            {
                // Null parts are skipped, so @params may hold fewer entries than the input list.
                if (part != null)
                {
                    @params.Add(new Tuple<DentalData.ToothPart, DentalBaseDotNet.TextureMaterialMode, bool>(part,
                        part.GetTextureMaterialMode(selectedPartsOnlyTextureChannel), part.GetMaterialOverrideForTextures(selectedPartsOnlyTextureChannel)));
                }
            }
        }

        ~TextureModeBackup() {
          Dispose(false);
        }

        private void DisposeManaged()
        {
            RestoreTextureModes();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                RestoreTextureModes();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Without this, the finalizer would later run Dispose(false) and call
            // RestoreTextureModes a second time.
            GC.SuppressFinalize(this);
        }
    }
}
