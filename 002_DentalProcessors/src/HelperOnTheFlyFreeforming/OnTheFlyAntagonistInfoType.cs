namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// What an antagonist info was made from (a tooth, an articulator imprint, a simple collision
    /// object, or nothing valid yet), and how the antagonists of the reacting teeth are reset
    /// (Undefined, Normal, VirtualImprintsOrNormal, JustVirtualImprints). The files name some kinds
    /// twice.
    /// </summary>
    public enum OnTheFlyAntagonistInfoType
    {
        eOFAP_Invalid,
        Undefined = eOFAP_Invalid,
        OnTheFlyAntagonistInfoType_Tooth,
        eOFAP_SimpleCollision,
        OTFAIT_Ignore,
        THE_ARTICULATOR_STATIC,
        Normal,
        VirtualImprintsOrNormal,
        JustVirtualImprints
    }
}
