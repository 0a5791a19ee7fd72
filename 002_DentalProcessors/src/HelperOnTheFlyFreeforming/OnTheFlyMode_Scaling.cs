namespace HelperOnTheFlyFreeforming
{
    /// <summary>The kinds of special scaling of a tooth.</summary>
    public enum OnTheFlyMode_Scaling
    {
        UniformScaling,
        DirectionalScaling,
        ToothOneDimensional,
        ToothMainAxes,
        ToothAnyDirectionNormalToViewDir
    }
}
