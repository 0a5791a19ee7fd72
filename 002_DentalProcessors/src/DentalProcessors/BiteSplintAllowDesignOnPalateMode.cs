namespace DentalProcessors
{
    /// <summary>
    /// Whether the bite splint may be designed on the palate, from the teeth's
    /// BiteSplintAllowDesignOnPalate parameter (BiteSplintTopProcessor).
    /// </summary>
    public enum BiteSplintAllowDesignOnPalateMode
    {
        None,
        Off,
        Auto,
        On,
    }
}
