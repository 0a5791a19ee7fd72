// Stand-in for the CAD host's DentalData.PanoramaMapMesh (maps a mesh into a panoramic view's unrolled volume);
// not the host's code. The panorama's unrolling is the host's: here the view's copy takes the primary's mesh and
// placement as they are.
namespace DentalData
{
    public static class PanoramaMapMesh
    {
        /// <summary>Gives the panoramic view's copy the primary object's mesh (shared or copied) and placement.</summary>
        public static void UpdateTransformedMesh(DicomScan panoramaDicomObject, DentalBaseDotNet.ViewerObject secondary, DentalBaseDotNet.ViewerObject primary, bool shareMesh, bool withNormals)
        {
            secondary.SetMeshFrom(primary, shareMesh);
            secondary.MatrixToWorld = primary.MatrixToWorld;
        }

        /// <summary>A move made in the panoramic view as a move of the case's scene: the view's copies stand as their objects do here, so it is the move itself.</summary>
        public static DentalBaseDotNet.Matrix4 GetPanoramaTransformationMatrix(DicomScan panoramaDicomObject, DentalBaseDotNet.ViewerObject primary, DentalBaseDotNet.Matrix4 relativeMatrixInPanorama)
        {
            return relativeMatrixInPanorama;
        }
    }
}
