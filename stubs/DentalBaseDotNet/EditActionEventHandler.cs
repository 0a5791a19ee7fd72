// Stand-in for the CAD host's handler of an edit object's events (DentalBaseDotNet.EditActionEventHandler); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void EditActionEventHandler(BasicEditInterface sender);
}
