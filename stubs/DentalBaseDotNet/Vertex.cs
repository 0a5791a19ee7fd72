// Stand-in for the CAD host's vertex of a viewer object's mesh (DentalBaseDotNet.Vertex); not the
// host's code. Its position is the mesh's; the data the host keeps per vertex (surface type,
// texture coordinate, deformation vector) is kept here.
namespace DentalBaseDotNet
{
    public class Vertex
    {
        private readonly ViewerObject m_Owner;
        private readonly int m_Index;

        internal Vertex(ViewerObject owner, int index)
        {
            m_Owner = owner;
            m_Index = index;
        }

        /// <summary>The position in the object's own coordinates.</summary>
        public unsafe Vec3 Position => m_Owner == null ? m_Position : m_Owner.GetMesh()->GetVertex(m_Index);

        public SurfaceType SurfaceType { get; set; }

        public Vec3 TextureCoord { get; set; }

        public Vec3 DeformationVector { get; set; }

        /// <summary>The native vertex: its coordinates in the mesh's memory.</summary>
        public unsafe DentalBase.CVertex* GetVertex()
        {
            return (DentalBase.CVertex*)(m_Owner.GetMesh()->Vertices + 3 * m_Index);
        }

        /// <summary>The vertex's colour.</summary>
        public System.Drawing.Color Color { get; set; }

        /// <summary>Takes the colour's red, green and blue and keeps the vertex's own alpha.</summary>
        public void SetColorKeepAlpha(System.Drawing.Color color)
        {
            Color = System.Drawing.Color.FromArgb(Color.A, color.R, color.G, color.B);
        }

        private readonly Vec3 m_Position;

        private Vertex(Vec3 position)
        {
            m_Position = position;
        }

        /// <summary>A vertex at the point, of no mesh (as the points of a way along a mesh are read).</summary>
        public static explicit operator Vertex(Vec3 position) => new Vertex(position);
    }
}
