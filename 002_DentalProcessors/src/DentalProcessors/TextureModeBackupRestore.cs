namespace DentalProcessors
{
    public partial class TextureModeBackup
    {
        /// <summary>
        /// Puts each recorded part's texture material mode and texture material override for the
        /// channel back as they were when the backup was made.
        /// </summary>
        private void RestoreTextureModes()
        {
            foreach (var entry in @params)
            {
                entry.Item1.SetTextureMaterialMode(m_selectedPartsOnlyTextureChannel, entry.Item2);
                entry.Item1.SetMaterialOverrideForTextures(m_selectedPartsOnlyTextureChannel, entry.Item3);
            }
        }
    }
}
