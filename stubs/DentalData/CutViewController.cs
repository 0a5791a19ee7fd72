// Stand-in for the CAD host's cut view (DentalData.CutViewController): the plane the case is cut
// with in the 2D view; not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class CutViewController
    {
        /// <summary>The placement of the cut plane.</summary>
        public Matrix4 CutMatrix { get; set; } = Matrix4.Identity;

        public void TransformCut(Matrix4 m)
        {
            CutMatrix = m * CutMatrix;
        }
    }
}
