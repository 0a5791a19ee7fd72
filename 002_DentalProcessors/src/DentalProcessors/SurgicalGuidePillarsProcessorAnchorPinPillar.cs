using System;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class SurgicalGuidePillarsProcessor
    {
        /// <summary>Corners of the pillar tube's rings.</summary>
        private const int AnchorPinPillarSegments = 16;

        /// <summary>
        /// Creates the pillar of an anchor pin, or updates the one it has: a tube around the pin's axis,
        /// from the pin's center towards its occlusal side, of the given height; its inner wall keeps the
        /// radial offset from the pin, its wall is as thick as given. The pillar is attached to the pin's
        /// part (the anchor pin itself when it has none), belongs to the pin's teeth and keeps every value
        /// with its mesh data, where UpdateAnchorPinPillars reads them back. The smoothing and top clearance
        /// values are kept only; the tube does not depend on them.
        /// </summary>
        protected unsafe void CreateOrUpdateAnchorPinPillar(Scene scene, Jaw jaw, AnchorPin ac, ToothPart anchorPin, float thickness, float height,
            float smoothEdgesRadius, float topClearanceRadius, float enableAutoTopClearanceRadius, float topClearanceHeight, float offsetRadius)
        {
            ToothPart pin = anchorPin ?? ac;
            IMesh* pinMesh = pin.GetMesh();
            if (pinMesh == null || pinMesh->VertexCount == 0)
            {
                ProcessorException.AddError("Anchor Pin Mesh Missing");
                return;
            }
            Vec3 axis = pin.AxisOcclusal.isNaN_Or_Infinity || pin.AxisOcclusal.isZeroVector ? pin.MatrixToWorld.MultDirMatrix(Vec3.AxisZ) : pin.AxisOcclusal;
            axis.Normalize();
            Vec3 center = pin.BoundingBox.Center;
            double pinRadius = 0;
            for (int i = 0; i < pinMesh->VertexCount; i++)
            {
                Vec3 d = pin.MatrixToWorld.Mult(pinMesh->GetVertex(i)) - center;
                pinRadius = Math.Max(pinRadius, (d - axis * d.Dot(axis)).GetLength());
            }
            double inner = pinRadius + offsetRadius, outer = inner + thickness;

            Vec3 u = axis.GetOrthogonalVector(), v = axis.Cross(u).GetNormalized();
            IMesh* tube = IMesh.Create(4 * AnchorPinPillarSegments, 8 * AnchorPinPillarSegments);
            for (int i = 0; i < AnchorPinPillarSegments; i++)
            {
                double a = 2 * Math.PI * i / AnchorPinPillarSegments;
                Vec3 radial = u * Math.Cos(a) + v * Math.Sin(a);
                tube->SetVertex(4 * i, center + radial * inner);
                tube->SetVertex(4 * i + 1, center + radial * inner + axis * height);
                tube->SetVertex(4 * i + 2, center + radial * outer);
                tube->SetVertex(4 * i + 3, center + radial * outer + axis * height);
            }
            int t = 0;
            for (int i = 0; i < AnchorPinPillarSegments; i++)
            {
                int j = (i + 1) % AnchorPinPillarSegments;
                // Each band (inner wall, outer wall, top ring, bottom ring) joins a pair of corners of
                // this ring segment with the same pair of the next one.
                foreach (int[] band in new[] { new[] { 0, 1 }, new[] { 3, 2 }, new[] { 1, 3 }, new[] { 2, 0 } })
                {
                    int a0 = 4 * i + band[0], a1 = 4 * i + band[1], b0 = 4 * j + band[0], b1 = 4 * j + band[1];
                    tube->Triangles[3 * t] = a0; tube->Triangles[3 * t + 1] = b0; tube->Triangles[3 * t + 2] = a1; t++;
                    tube->Triangles[3 * t] = a1; tube->Triangles[3 * t + 1] = b0; tube->Triangles[3 * t + 2] = b1; t++;
                }
            }

            ToothPart pillar = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
            if (pillar == null)
            {
                pillar = new ToothPart(ToothPartType.ImplantPlanningAnchorPinPillarStructure, scene);
                pin.AttachViewerObject(pillar);
                foreach (Tooth tooth in ac.Teeth)
                    tooth.AddPart(pillar);
                scene?.AddObject(pillar);
            }
            pillar.SetMesh(tube);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarThickness, thickness);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarHeight, height);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarSmoothEdgesRadius, smoothEdgesRadius);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarTopClearanceRadius, topClearanceRadius);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius, enableAutoTopClearanceRadius);
            pillar.SetMeshData_Double(MetaDataKeyForFixationPillarTopClearanceHeight, topClearanceHeight);
            pillar.SetMeshData_Double(MetaDataKeyForFixationSupportGeometryOffsetRadial, offsetRadius);
            pillar.OnVisibilityChanged -= OnAnchorPinPillarVisibilityChanged;
            pillar.OnVisibilityChanged += OnAnchorPinPillarVisibilityChanged;
        }
    }
}
