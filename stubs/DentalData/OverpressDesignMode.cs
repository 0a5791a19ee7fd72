// Stand-in for the CAD host's DentalData.OverpressDesignMode (how an overpress is designed; from Occlusive on it covers the occlusal side); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum OverpressDesignMode
    {
        Default,
        Occlusive,
    }
}
