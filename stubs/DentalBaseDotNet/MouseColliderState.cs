// Stand-in for the CAD host's DentalBaseDotNet.MouseColliderState (whether the mouse picks an object); not the host's code.
namespace DentalBaseDotNet
{
    public enum MouseColliderState
    {
        Auto,
        MouseNoCollider,

        None,

        UseMesh,
        IsNoMouseCollider,

        On,

        Off,

        Default,

        /// <summary>The object collides with mouse clicks as objects do by default.</summary>
        CreateDefaultMouseClickCollision,

        /// <summary>The object collides with the mouse by the viewer's latest rule.</summary>
        LATEST,
    }
}
