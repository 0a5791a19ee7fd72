// Stand-in for the CAD host's handler of a mouse press on a viewer object (DentalBaseDotNet.OnMouseDownObjectEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMouseDownObjectEvent(object sender, OnMouseDownObjectArgs e);
}
