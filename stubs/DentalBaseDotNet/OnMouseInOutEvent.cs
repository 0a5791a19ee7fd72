// Stand-in for the CAD host's DentalBaseDotNet.OnMouseInOutEvent (the mouse came onto or left an object); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMouseInOutEvent(bool inOut);
}
