namespace HelperOnTheFlyFreeforming
{
    public enum OnTheFlyMode_ToothFeatureFreeform
    {
        None,
        Convex
    }
}
