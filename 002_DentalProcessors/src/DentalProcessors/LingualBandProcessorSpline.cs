using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class LingualBandProcessor
    {
        /// <summary>
        /// Rebuilds the lingual band curve from the left to the right control point and shows it;
        /// while a control point is unset (NaN) there is no curve.
        /// </summary>
        private void UpdateSpline()
        {
            if (curveViewerObject != null)
            {
                curveViewerObject.IsAddedToViewer = false;
                curveViewerObject.Dispose();
                curveViewerObject = null;
            }
            if (leftCP.isNaN_Or_Infinity || rightCP.isNaN_Or_Infinity)
                return;
            curveViewerObject = new MeshCurveObjectDotNet(new[] { leftCP, rightCP }) { IsAddedToViewer = true };
        }
    }
}
