namespace HelperOnTheFlyFreeformingNative
{
    /// <summary>What a self-intersection repair left.</summary>
    public enum HelperOnTheFlySelfIntersectionsStatus
    {
        HelperOnTheFlySelfIntersectionsStatus_NoIntersectionsLeft,
        HelperOnTheFlySelfIntersectionsStatus_SomeIntersectionsLeft
    }
}
