using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction.ProvisionalCrown;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The crown top made from the segmentation, and the release of the native border adjuster.
    /// </summary>
    public partial class ProvisionalCrownTopProcessor
    {
        /// <summary>
        /// Creates (or renews) the tooth's generated top from the current input scan: the scan's
        /// triangles inside the drawn margin (SegmentMargin), seen along the tooth's occlusal axis
        /// for segmentation (the vertical when it has none), in world coordinates. A tooth of
        /// another reconstruction type gets no top.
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
                    ToothPartType? type = CurrentTooth.ReconstructionType == ReconstructionType.RECONSTRUCTION_TYPE_CEMENTED_ABUTMENT ? ToothPartType.TOOTH_PART_ABUTMENT_CROWN_TOP
                        : CurrentTooth.ReconstructionType == ReconstructionType.RECONSTRUCTION_TYPE_CROWN ? ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP : (ToothPartType?)null;
                    if (type == null)
                        return;
                    generated = new ToothPart(type.Value, GetScene());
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

        /// <summary>Ends the native border adjuster (it holds nothing more to free).</summary>
        private static unsafe void ProvisionalCrownTopProcessor_DestructLiveAdjuster(CrownBorderLiveAdjuster* adjuster)
        {
        }

        /// <summary>Frees the native border adjuster's memory.</summary>
        private static unsafe void delete(CrownBorderLiveAdjuster* adjuster)
        {
            Module1.delete(adjuster, (ulong)sizeof(CrownBorderLiveAdjuster));
        }
    }
}
