namespace HelperOnTheFlyFreeforming
{
    public enum OnTheFlyMode_DeformWithAntagonist
    {
        OnTheFlyMode_DeformWithAntagonist_Unspecified,
        None = OnTheFlyMode_DeformWithAntagonist_Unspecified
    }
}
