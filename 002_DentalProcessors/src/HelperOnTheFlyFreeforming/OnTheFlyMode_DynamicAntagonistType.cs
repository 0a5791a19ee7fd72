namespace HelperOnTheFlyFreeforming
{
    /// <summary>The jaw whose moved antagonist is taken as the dynamic one.</summary>
    public enum OnTheFlyMode_DynamicAntagonistType
    {
        UpperJaw,
        LowerJaw
    }
}
