// Stand-in for the CAD host's DentalConfig.INoLabelSetting (a settings control that takes a whole row, without label); not the host's code.
namespace DentalConfig
{
    public interface INoLabelSetting
    {
    }
}
