using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class ModelToothSegmentationProcessor
    {
        /// <summary>
        /// Creates (or renews) the tooth's model-with-dies part from the current input scan: the
        /// part gets the scan's triangles inside the drawn margin (SegmentMargin), seen along the
        /// tooth's occlusal axis for segmentation (the model's vertical when it has none), in world
        /// coordinates.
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
                List<int> inside = TrianglesInsideSegmentMargin(input);
                if (inside == null)
                    return;
                ToothPart generated = GetGeneratedToothPart(CurrentTooth);
                if (generated == null)
                {
                    generated = new ToothPart(OutputPartType, GetScene());
                    CurrentTooth.AddPart(generated);
                }
                generated.SetMesh(GenerateCopyAndPasteModelService.CopyTriangles(input, inside));
                generated.MatrixToWorld = Matrix4.Identity;
                IsCurrentPathSegmented = true;
            }
            finally
            {
                m_IsRunning = false;
            }
        }
    }
}
