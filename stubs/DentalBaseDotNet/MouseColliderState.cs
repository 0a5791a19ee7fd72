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

        /// <summary>The mouse picks the object by its convex hull as shown.</summary>
        ColliderType_VisualHullConvex,

        /// <summary>The object itself collides with the mouse.</summary>
        MOUSE_COLLIDER_SELF,

        /// <summary>The object collides with the mouse by the viewer's latest rule.</summary>
        LATEST,

        /// <summary>The mouse does not pick the object.</summary>
        Disabled,

        /// <summary>The whole object collides with the mouse.</summary>
        Complete,

        /// <summary>The object collides with the mouse (it is picked).</summary>
        Active,

        /// <summary>The object is left out of mouse picking.</summary>
        NotInMouseCollider,
    }
}
