// Stand-in for the CAD host's DentalBaseDotNet.DrawStyle3D (how an object is drawn); not the host's code.
namespace DentalBaseDotNet
{
    public enum DrawStyle3D
    {
        Solid,
        Wire,
        NotLit,

        Normal,

        Default,

        /// <summary>Only the edges are drawn, as lines.</summary>
        Lines,
        Draw3DAsTriangles,
        Draw3DAsLineSegments,

        /// <summary>Drawn as filled surfaces.</summary>
        Fill,

        /// <summary>Drawn opaque, without transparency.</summary>
        Opaque3D,

        /// <summary>Drawn filled (as the arrows of the virtual stump).</summary>
        Filled,

        /// <summary>Only the outline of the open border is drawn.</summary>
        OutlineBoundaryOnly,

        /// <summary>Not drawn in 3D (an arrow shown only as its 2D marker).</summary>
        DrawStyle3D_Off,

        /// <summary>Drawn flat shaded.</summary>
        DS3D_FLAT,

        /// <summary>The edges are drawn.</summary>
        Edge,

        /// <summary>The edges and the normal are drawn.</summary>
        EdgeAndNormal,
    }
}
