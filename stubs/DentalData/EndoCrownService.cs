// Stand-in for the CAD host's endo crown service (DentalData.EndoCrownService); not the host's code.
// The host cuts the scan and the crown with its kernel; the stand-in answers the simplest results
// derived from the parts: the region around the cavity is a copy of the whole scan, and the
// extraction leaves the adapted segment as it is (it succeeds when both parts hold a mesh); post and core are
// merged by joining their meshes.
using DentalBaseDotNet;

namespace DentalData
{
    public class EndoCrownService : IEndoCrownService
    {
        public ViewerObject UnsegmentedAroundPostCavity(ToothPart unsegmented, ToothPart postCavitySegment, float maxDistance)
        {
            if (unsegmented == null || unsegmented.TriangleCount == 0 || postCavitySegment == null)
                return null;
            var region = new ViewerObject();
            region.SetMeshFrom(unsegmented, false);
            return region;
        }

        public int extractCrownPreparation(ToothPart crown, ToothPart adaptedSegment)
        {
            return crown != null && crown.TriangleCount > 0 && adaptedSegment != null && adaptedSegment.TriangleCount > 0 ? 0 : 1;
        }

        /// <summary>The core's mesh with the post's appended (both in world coordinates); null without a core mesh.</summary>
        public ViewerObject mergePostAndCore(ToothPart core, ToothPart post, Vec3 axis)
        {
            if (core == null || core.TriangleCount == 0)
                return null;
            var merged = new ToothPart(ToothPartType.PartAbutment, null);
            merged.CopyIntoMesh(core, true, FeatureLabel.None, FeatureLabel.None);
            if (post != null && post.TriangleCount > 0)
                merged.CopyIntoMesh(post, true, FeatureLabel.None, FeatureLabel.None);
            return merged;
        }
    }
}
