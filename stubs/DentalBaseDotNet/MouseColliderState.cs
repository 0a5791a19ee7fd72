// Stand-in for the CAD host's DentalBaseDotNet.MouseColliderState (how the mouse hits an object); not the host's code.
namespace DentalBaseDotNet
{
    public enum MouseColliderState
    {
        None,
        UseMesh,

        Auto,

        MouseNoCollider,
    }
}
