using System.Linq;
using DentalBase;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>The vertex normals of a native mesh, in the mesh's coordinates.</summary>
    internal static class MeshVertexNormals
    {
        /// <summary>Each vertex's normal: the normalized sum of the area normals of its triangles (zero for a vertex of none).</summary>
        public static unsafe Vec3[] Of(IMesh* mesh)
        {
            var normals = new Vec3[mesh->VertexCount];
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                Vec3 n = (mesh->GetVertex(b) - mesh->GetVertex(a)).Cross(mesh->GetVertex(c) - mesh->GetVertex(a));
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
            }
            return normals.Select(n => n.GetNormalized()).ToArray();
        }

        /// <summary>A copy of the mesh with each vertex moved along its normal by the distance.</summary>
        public static unsafe IMesh* Offset(IMesh* mesh, double distance)
        {
            Vec3[] normals = Of(mesh);
            IMesh* copy = IMesh.Copy(mesh);
            for (int i = 0; i < copy->VertexCount; i++)
                copy->SetVertex(i, mesh->GetVertex(i) + normals[i] * distance);
            return copy;
        }
    }
}
