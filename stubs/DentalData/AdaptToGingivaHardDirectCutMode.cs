// Stand-in for the CAD host's DentalData.AdaptToGingivaHardDirectCutMode (how a bridge is cut where it meets the gingiva); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum AdaptToGingivaHardDirectCutMode
    {
        OnlyAroundPreparations,
        AllAroundGingiva,
        HardDirectCut_OffDisabling,
        HardDirectCut_AllowedOnlyForPontics,
    }
}
