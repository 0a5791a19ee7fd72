// Stand-in for the CAD host's native collision data of a mesh (DentalBase.CollisionMeshInfo); not the
// host's code. It refers to the mesh that collisions are tested against.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CollisionMeshInfo
    {
        public IMesh* Mesh;
    }
}
