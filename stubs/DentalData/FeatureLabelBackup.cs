// Stand-in for the CAD host's saved feature labels of a part (DentalData.FeatureLabelBackup); not the host's code.
namespace DentalData
{
    public class FeatureLabelBackup
    {
    }
}
