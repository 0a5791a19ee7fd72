// Stand-in for the CAD host's endo crown service (DentalData.IEndoCrownService); not the host's code.
// The mesh work of the endo crown steps: the scan around the post cavity, the crown preparation.
using DentalBaseDotNet;

namespace DentalData
{
    public interface IEndoCrownService
    {
        /// <summary>The unsegmented scan around the post cavity of the segment, up to the distance; null when it fails.</summary>
        ViewerObject UnsegmentedAroundPostCavity(ToothPart unsegmented, ToothPart postCavitySegment, float maxDistance);

        /// <summary>Extracts the crown preparation into the adapted segment; 0 on success, else an error code.</summary>
        int extractCrownPreparation(ToothPart crown, ToothPart adaptedSegment);

        /// <summary>The post (the abutment basis) and the core joined into one mesh along the axis; null when it fails.</summary>
        ViewerObject mergePostAndCore(ToothPart core, ToothPart post, Vec3 axis);
    }
}
