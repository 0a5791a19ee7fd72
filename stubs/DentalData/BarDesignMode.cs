// Stand-in for the CAD host's DentalData.BarDesignMode (the value of the construction parameter BarDesignMode); not the
// host's code. Members: every name the sources use; disabled is below 0, a bar is designed above 0 (BarDesignHelper).
namespace DentalData
{
    public enum BarDesignMode
    {
        Disabled = -1,
        Default = 0,
        Standard = 1,
        CenterBar = 2,
    }
}
