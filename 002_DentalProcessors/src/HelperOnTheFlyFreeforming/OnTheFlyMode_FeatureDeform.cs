namespace HelperOnTheFlyFreeforming
{
    /// <summary>What a feature deformation moves: nothing chosen yet, or the complete feature.</summary>
    public enum OnTheFlyMode_FeatureDeform
    {
        NotSet = -1,
        CompleteFeature
    }
}
