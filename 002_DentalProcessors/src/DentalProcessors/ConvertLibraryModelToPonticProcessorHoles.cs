using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class ConvertLibraryModelToPonticProcessor
    {
        /// <summary>
        /// Closes the bottom of a pontic: every open border of the mesh gets closed. The part keeps
        /// how many corners and triangles it had before, so that OpenHoleForPonticToAnatomicCrown can
        /// open it again. True when no open border is left, false when one is, null without a mesh.
        /// </summary>
        public static unsafe bool? CloseHoleForPonticBottom(ToothPart tp)
        {
            if (tp == null || tp.GetMesh() == null)
                return null;
            int vertices = tp.VertexCount, triangles = tp.TriangleCount;
            tp.CloseHoles(FeatureLabel.None, FeatureLabel.None, CloseHoleType.chtAll, FeatureLabel.ClosedHole, float.MaxValue);
            if (tp.TriangleCount > triangles)
            {
                tp.SetMeshData_Int("PonticBottomOpenVertexCount", vertices);
                tp.SetMeshData_Int("PonticBottomOpenTriangleCount", triangles);
            }
            return MeshWay.GetAllBoundaries(tp, false).Count == 0;
        }

        /// <summary>
        /// Opens a pontic bottom that CloseHoleForPonticBottom closed, for an anatomic crown: the
        /// corners and triangles the closing added are taken off. True when it was opened, false when
        /// the part holds no such closing, null without a mesh.
        /// </summary>
        public static unsafe bool? OpenHoleForPonticToAnatomicCrown(ToothPart tp)
        {
            if (tp == null || tp.GetMesh() == null)
                return null;
            int? vertices = tp.GetMeshData_Int("PonticBottomOpenVertexCount");
            int? triangles = tp.GetMeshData_Int("PonticBottomOpenTriangleCount");
            if (vertices == null || triangles == null || vertices > tp.VertexCount || triangles > tp.TriangleCount)
                return false;
            IMesh* mesh = tp.GetMesh();
            IMesh* open = IMesh.Create(vertices.Value, triangles.Value);
            for (int i = 0; i < vertices.Value; i++)
                open->SetVertex(i, mesh->GetVertex(i));
            for (int i = 0; i < 3 * triangles.Value; i++)
                open->Triangles[i] = mesh->Triangles[i];
            tp.SetMesh(open);
            tp.ClearMeshData("PonticBottomOpenVertexCount");
            tp.ClearMeshData("PonticBottomOpenTriangleCount");
            return true;
        }
    }
}
