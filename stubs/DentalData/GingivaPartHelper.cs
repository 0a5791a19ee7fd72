// Stand-in for the CAD host's DentalData.GingivaPartHelper (tests of meshes against a gingiva); not the host's code.
namespace DentalData
{
    public static unsafe class GingivaPartHelper
    {
        /// <summary>Whether a vertex of the mesh lies within maxDistance of a vertex of the gingiva (both in their own coordinates; the flags are not used here).</summary>
        public static bool IsPointNearGingiva(DentalBase.IMesh* mesh, DentalBase.IMesh* gingiva, long flags, float maxDistance)
        {
            if (mesh == null || gingiva == null)
                return false;
            for (int i = 0; i < mesh->VertexCount; i++)
            {
                DentalBaseDotNet.Vec3 v = mesh->GetVertex(i);
                for (int j = 0; j < gingiva->VertexCount; j++)
                    if ((gingiva->GetVertex(j) - v).GetLength() <= maxDistance)
                        return true;
            }
            return false;
        }
    }
}
