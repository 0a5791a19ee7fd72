// Stand-in for the CAD host's DentalBaseDotNet.MouseColliderState (whether the mouse picks an object); not the host's code.
namespace DentalBaseDotNet
{
    public enum MouseColliderState
    {
        Auto,
        MouseNoCollider,

        None,

        UseMesh,

        On,

        Off,

        Default,
    }
}
