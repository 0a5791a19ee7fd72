// Stand-in for the CAD host's mesh vertex (DentalBaseDotNet.Vertex): its position and surface type; not the host's code.
namespace DentalBaseDotNet
{
    public class Vertex
    {
        public Vec3 Position { get; set; }

        /// <summary>The kind of surface the vertex belongs to; the meshes here hold none (None).</summary>
        public SurfaceType SurfaceType { get; set; }
    }
}
