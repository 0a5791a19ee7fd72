// Stand-in for the CAD host's DentalData.Services.EstimatedForwardAxisMetaDataService (the default
// forward-axis estimation); not the host's code. The estimate is taken from the mesh: a dental arch's
// vertices crowd along its front curve while its open back ends reach furthest back, so the forward axis
// points from the middle of the mesh's extent to its vertices' centroid, across the part's occlusal (z) axis.
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalData.Services
{
    public class EstimatedForwardAxisMetaDataService : IEstimatedForwardAxisMetaDataService
    {
        /// <summary>The mesh data key the estimate is kept under.</summary>
        public const string MetaDataName = "EstimatedForwardAxis";

        public static IEstimatedForwardAxisMetaDataService DefaultInstance { get; } = new EstimatedForwardAxisMetaDataService();

        /// <summary>Keeps the estimate in world coordinates; a mesh that shows no front (none, or symmetric) keeps none.</summary>
        public void EstimateAndStoreForwardAxis(ToothPart part)
        {
            Vec3[] vertices = part.GetVerticesInWorld();
            if (vertices.Length == 0)
                return;
            Vec3 occlusal = part.MatrixToWorld.MultDirMatrix(new Vec3(0, 0, 1)).GetNormalized();
            Vec3 forward = vertices.Aggregate(Vec3.Zero, (sum, v) => sum + v) / vertices.Length - part.GetCenter();
            forward = forward - occlusal * forward.Dot(occlusal);
            part.SetMeshData_Direction(MetaDataName, forward.GetLength() > 1e-9 ? forward : (Vec3?)null, true, true);
        }
    }
}
