// Stand-in for the CAD host's DentalData.Services.EstimatedForwardAxisMetaDataService (the default
// forward-axis estimation); not the host's code. No estimation from the scan's shape here: the
// estimate is the part's own forward (y) axis as it is placed in the world.
using DentalBaseDotNet;
using DentalData;

namespace DentalData.Services
{
    public class EstimatedForwardAxisMetaDataService : IEstimatedForwardAxisMetaDataService
    {
        /// <summary>The mesh data key the estimate is kept under.</summary>
        public const string MetaDataName = "EstimatedForwardAxis";

        public static IEstimatedForwardAxisMetaDataService DefaultInstance { get; } = new EstimatedForwardAxisMetaDataService();

        public void EstimateAndStoreForwardAxis(ToothPart part)
        {
            part.SetMeshData_Direction(MetaDataName, part.MatrixToWorld.MultDirMatrix(new Vec3(0, 1, 0)), true, true);
        }
    }
}
