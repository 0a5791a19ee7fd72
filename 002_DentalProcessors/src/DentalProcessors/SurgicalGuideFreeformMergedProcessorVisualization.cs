using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors
{
    public partial class SurgicalGuideFreeformMergedProcessor
    {
        /// <summary>Whether each layer's merged guide intersects a merged guide stacked with it, as last updated.</summary>
        private readonly Dictionary<SurgicalGuideLayerInformation, bool> m_StackedGuideLayerIntersects = new Dictionary<SurgicalGuideLayerInformation, bool>();

        public bool HasIntersectionWithStackedGuides(SurgicalGuideLayerInformation layer)
        {
            return layer != null && m_StackedGuideLayerIntersects.TryGetValue(layer, out bool intersects) && intersects;
        }

        /// <summary>
        /// The thickness of each merged guide: its distance to a copy of the base mesh its layer's guide was designed on
        /// (the guide's bottom), within the merged thickness range of the applicable teeth; shown once enabled.
        /// </summary>
        private void PrepareThicknessVisualization()
        {
            var pairs = new List<Tuple<ViewerObject, ViewerObject>>();
            foreach (SurgicalGuideLayerInformation layer in GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
            {
                ToothPart baseMesh = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetBaseMeshForJaw(layer.JawType);
                if (layer.MergedSurgicalGuide == null || baseMesh == null)
                {
                    continue;
                }
                ViewerObject tempBottomMesh = CopyOf(baseMesh);
                m_TempBottomMeshesForThicknessVisualization[layer] = tempBottomMesh;
                pairs.Add(Tuple.Create<ViewerObject, ViewerObject>(layer.MergedSurgicalGuide, tempBottomMesh));
            }
            m_FreeformThicknessVisualization = new FreeformDistanceVisualizationTexture(GetScene()?.Viewer, pairs, ThicknessVisualizationAbsMin, ThicknessVisualizationAbsMax, 0, false);
            m_FreeformThicknessVisualization.EnableVisualization = false;
        }

        /// <summary>
        /// The intersections of the selected layer's merged guide with rigid copies of the guides stacked with it; the
        /// visualization keeps whether it was shown. Updates the intersection state of all stacked layers.
        /// </summary>
        private void PrepareIntersectionVisualizationOfStackedGuides()
        {
            bool enabled = m_FreeformIntersectionVisualization?.EnableVisualization ?? false;
            DisposeFreeformIntersectionVisualizationsAndHelpers();
            var pairs = new List<Tuple<ViewerObject, ViewerObject>>();
            if (_selectedMergedGuideLayer?.MergedSurgicalGuide != null)
            {
                foreach (SurgicalGuideLayerInformation other in StackedWith(_selectedMergedGuideLayer))
                {
                    ViewerObject tempRigidMesh = CopyOf(other.MergedSurgicalGuide);
                    m_TempRigidMeshesForIntersectionVisualization.Add(tempRigidMesh);
                    pairs.Add(Tuple.Create<ViewerObject, ViewerObject>(_selectedMergedGuideLayer.MergedSurgicalGuide, tempRigidMesh));
                }
            }
            m_FreeformIntersectionVisualization = new FreeformIntersectionVisualizationTexture(GetScene()?.Viewer, pairs, GetJaw(), ImplantPlanningUtilities.MinDistanceBetweenTwoMeshesToConsiderAsIntersection, ImplantPlanningUtilities.MaxDistanceBetweenTwoMeshesToConsiderAsIntersection, 0, true);
            m_FreeformIntersectionVisualization.EnableVisualization = enabled;
            UpdateIntersectionStateOfAllStackedGuideLayers();
        }

        /// <summary>Whether the layer's merged guide now intersects a merged guide of a layer stacked with it.</summary>
        private void UpdateIntersectionStateOfStackedGuideLayer(SurgicalGuideLayerInformation layer)
        {
            bool intersects = false;
            if (layer.MergedSurgicalGuide != null)
            {
                foreach (SurgicalGuideLayerInformation other in StackedWith(layer))
                {
                    intersects |= CollisionDetectionService.DoToothPartsCollide(layer.MergedSurgicalGuide, other.MergedSurgicalGuide, 0);
                }
            }
            m_StackedGuideLayerIntersects[layer] = intersects;
        }

        /// <summary>
        /// Keeps on each merged guide how deep it reaches into the pillar clearance areas of its layer when the step
        /// begins (they may touch by design); freeforming deeper than that is an intersection.
        /// </summary>
        private void UpdateMaxIntersectionDistanceBetweenMergedGuidesAndPillarClearanceAreas()
        {
            foreach (SurgicalGuideLayerInformation layer in GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
            {
                List<ToothPart> clearanceParts = GetPillarClearancePartsForGuideLayer(layer);
                if (clearanceParts != null)
                {
                    layer.MergedSurgicalGuide.SetMeshData_Double(MeshData_MaxSignedIntersectionDistanceBetweenMergedGuidesAndClearanceAreas, MaxDepthInside(layer.MergedSurgicalGuide, clearanceParts));
                }
            }
        }

        private bool IsIntersectionBetweenClearanceAndMergedGuide(ToothPart mergedGuide)
        {
            SurgicalGuideLayerInformation layer = GetJaw().SurgicalGuideData.GetSurgicalGuideLayerByItsMergedGuideIfExisting(mergedGuide);
            List<ToothPart> clearanceParts = GetPillarClearancePartsForGuideLayer(layer);
            if (clearanceParts == null)
            {
                return false;
            }
            double depthAtStart = mergedGuide.GetMeshData_Double(MeshData_MaxSignedIntersectionDistanceBetweenMergedGuidesAndClearanceAreas) ?? 0;
            return MaxDepthInside(mergedGuide, clearanceParts) > depthAtStart - ImplantPlanningUtilities.MinDistanceBetweenTwoMeshesToConsiderAsIntersection;
        }

        /// <summary>The other layers with a merged guide on the layer's jaw that are stacked (the base layer among them).</summary>
        private List<SurgicalGuideLayerInformation> StackedWith(SurgicalGuideLayerInformation layer)
        {
            return GetJaw().SurgicalGuideData.AllSurgicalGuideLayers.FindAll(other => other != layer && other.MergedSurgicalGuide != null && other.JawType == layer.JawType
                && (other.IsUsedAsStackableLayer || other.IsBaseLayer) && (layer.IsUsedAsStackableLayer || layer.IsBaseLayer));
        }

        /// <summary>How deep the guide's vertices reach into the parts at most (0 when none is inside).</summary>
        private static unsafe double MaxDepthInside(ToothPart guide, List<ToothPart> parts)
        {
            double depth = 0;
            Vec3[] vertices = guide.GetVerticesInWorld();
            foreach (ToothPart part in parts)
            {
                Vec3[] target = part.GetVerticesInWorld();
                foreach (Vec3 vertex in vertices)
                {
                    depth = Math.Max(depth, -FreeformDistanceVisualizationTexture.SignedDistanceToMesh(vertex, target, part.GetMesh()));
                }
            }
            return depth;
        }

        private static unsafe ViewerObject CopyOf(ViewerObject source)
        {
            var copy = new ViewerObject { Visible = false, MatrixToWorld = source.MatrixToWorld };
            copy.SetMesh(IMesh.Copy(source.GetMesh()));
            return copy;
        }
    }
}
