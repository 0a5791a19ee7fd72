using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class ConvertLibraryModelToPonticProcessor
    {
        /// <summary>
        /// Closes the open bottom of a library model so it becomes a pontic: every border loop gets a fan of triangles to
        /// its centre. The mesh's sizes before are kept in its mesh data (PonticBottomOriginalVertexCount,
        /// PonticBottomOriginalTriangleCount), so OpenHoleForPonticToAnatomicCrown can take the bottom off again. True
        /// when the mesh is closed afterwards, false when a border is left, null without a mesh.
        /// </summary>
        public static unsafe bool? CloseHoleForPonticBottom(ToothPart tp)
        {
            if (tp == null || tp.GetMesh() == null || tp.VertexCount == 0)
                return null;
            List<MeshWay> borders = MeshWay.GetAllBoundaries(tp, false);
            if (borders == null || borders.Count == 0)
                return true;
            int vertices = tp.VertexCount, triangles = tp.TriangleCount;
            tp.CloseHoles(FeatureLabel.None, FeatureLabel.None, CloseHoleType.chtAll, FeatureLabel.ClosedHole, float.MaxValue);
            if (tp.TriangleCount > triangles && tp.GetMeshData_Int("PonticBottomOriginalTriangleCount") == null)
            {
                tp.SetMeshData_Int("PonticBottomOriginalVertexCount", vertices);
                tp.SetMeshData_Int("PonticBottomOriginalTriangleCount", triangles);
            }
            List<MeshWay> left = MeshWay.GetAllBoundaries(tp, false);
            return left != null && left.Count == 0;
        }

        /// <summary>
        /// Opens a pontic's bottom again so it becomes an anatomic crown: the triangles (and vertices) that
        /// CloseHoleForPonticBottom added are taken off. True when the mesh is open afterwards (also when it was open
        /// already), false when it is closed but not by that closing (the bottom is not known), null without a mesh.
        /// </summary>
        public static unsafe bool? OpenHoleForPonticToAnatomicCrown(ToothPart tp)
        {
            if (tp == null || tp.GetMesh() == null || tp.VertexCount == 0)
                return null;
            int? vertices = tp.GetMeshData_Int("PonticBottomOriginalVertexCount");
            int? triangles = tp.GetMeshData_Int("PonticBottomOriginalTriangleCount");
            if (vertices == null || triangles == null || vertices > tp.VertexCount || triangles > tp.TriangleCount)
            {
                List<MeshWay> borders = MeshWay.GetAllBoundaries(tp, false);
                return borders != null && borders.Count > 0;
            }
            DentalBase.IMesh* mesh = tp.GetMesh();
            DentalBase.IMesh* opened = DentalBase.IMesh.Create(vertices.Value, triangles.Value);
            for (int i = 0; i < vertices.Value; i++)
                opened->SetVertex(i, mesh->GetVertex(i));
            for (int i = 0; i < 3 * triangles.Value; i++)
                opened->Triangles[i] = mesh->Triangles[i];
            tp.SetMesh(opened);
            tp.SetMeshData_Int("PonticBottomOriginalVertexCount", null);
            tp.SetMeshData_Int("PonticBottomOriginalTriangleCount", null);
            return true;
        }
    }
}
