using System;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class ImplantPlanningUtilities
    {
        /// <summary>The mesh data key under which a volume mesh keeps its iso level.</summary>
        private const string IsoLevelMeshDataKey = "IsoLevel";

        /// <summary>
        /// Sets the iso level of a volume mesh (a safety distance shell: the surface at that
        /// distance around its object). The shell's surface moves outward along its vertex normals
        /// by the change of the level; a part without a mesh only keeps the new level.
        /// </summary>
        public static unsafe void SetIsoLevelOfVolumeMesh(ToothPart volumeMesh, float isoLevel)
        {
            if (volumeMesh == null)
                return;
            double change = isoLevel - (volumeMesh.GetMeshData_Double(IsoLevelMeshDataKey) ?? 0.0);
            volumeMesh.SetMeshData_Double(IsoLevelMeshDataKey, isoLevel);
            IMesh* mesh = volumeMesh.GetMesh();
            if (mesh == null || change == 0)
                return;
            var normals = new Vec3[mesh->VertexCount];
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                // The cross product's length is twice the triangle's area, so larger triangles weigh more.
                Vec3 n = (mesh->GetVertex(b) - mesh->GetVertex(a)).Cross(mesh->GetVertex(c) - mesh->GetVertex(a));
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
            }
            for (int i = 0; i < mesh->VertexCount; i++)
                mesh->SetVertex(i, mesh->GetVertex(i) + normals[i].GetNormalized() * change);
        }
    }
}
