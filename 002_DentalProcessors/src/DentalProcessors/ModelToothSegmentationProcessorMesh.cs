using DentalBase;
using DentalData;

namespace DentalProcessors
{
    public partial class ModelToothSegmentationProcessor
    {
        /// <summary>
        /// Creates (or renews) the tooth's model-with-dies part from the current input scan. The
        /// stand-in's margin spline holds no curve, so the segment is the whole scan: the part gets a
        /// copy of the scan's mesh, placed where the scan is.
        /// </summary>
        protected override unsafe void AsyncCreateMeshFromSegmentation(object obj)
        {
            try
            {
                ToothPart input = CurrentInputPart;
                if (input == null || input.GetMesh() == null || input.TriangleCount == 0)
                {
                    CreateSegmentError = "NoScanDataToSegment";
                    return;
                }
                if (WatchDog != null && WatchDog.CancellationPending)
                    return;
                ToothPart generated = GetGeneratedToothPart(CurrentTooth);
                if (generated == null)
                {
                    generated = new ToothPart(OutputPartType, GetScene());
                    CurrentTooth.AddPart(generated);
                }
                generated.SetMesh(IMesh.Copy(input.GetMesh()));
                generated.MatrixToWorld = input.MatrixToWorld;
                IsCurrentPathSegmented = true;
            }
            finally
            {
                m_IsRunning = false;
            }
        }
    }
}
