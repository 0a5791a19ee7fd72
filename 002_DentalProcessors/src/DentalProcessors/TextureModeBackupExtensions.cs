namespace DentalProcessors
{
    public static class TextureModeBackupExtensions
    {
        /// <summary>Disposes the backup (which puts the texture modes back), if there is one, and returns null for the holder.</summary>
        public static TextureModeBackup DisposeAndReturnNull(this TextureModeBackup backup)
        {
            backup?.Dispose();
            return null;
        }
    }
}
