/*
 * The shrink step that the gingiva and telescope shrink steps derive from, and the brush that
 * marks what is not to be shrunk (OcclusionsSelectionWithBrush uses one on its own).
 *
 * A vertex that is not to be shrunk carries deformation weight 0 and the label _UnChangeable; a
 * free vertex carries weight 1. FinalizeActionForGingiva moves each vertex of a gingiva body
 * inward along its normal by the shrink offset times its weight, leaving labelled vertices where
 * they are, into the part type the step modifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalOcclusion;

namespace DentalProcessors
{
    /// <summary>
    /// Processor that shrinks a body (the gingiva) and keeps the marked vertices in place
    /// </summary>
    public class ShrinkProcessor : IProcessor
    {
        /// <summary>A vertex whose deformation weight is below this bound counts as marked (not to be shrunk).</summary>
        public static float DeformWeightBound { get { return 0.5f; } }

        /// <summary>The feature label that the brush selection puts on the marked vertices.</summary>
        public static int BrushSelectionFeatureLabelMarker { get { return (int)FeatureLabel.SELECTED; } }

        /// <summary>The label of the vertices that are not to be shrunk.</summary>
        protected FeatureLabel _UnChangeable = (FeatureLabel)BrushSelectionFeatureLabelMarker;

        public bool TrackChangesByShrinkFunction { get; set; } = true;

        /// <summary>Shrink the already shrunk body again instead of the original.</summary>
        public bool ReShrinkAlreadyShrunkShape { get; set; }

        public bool UsedByOcclusionsSelection { get; set; }

        /// <summary>The texture channel the marks are shown on.</summary>
        public int SelectedPartsOnlyTextureChannel { get; set; }

        public string DeformationWeightsBackupName { get; set; } = "ShrinkProcessorDeformationWeightsBackup";
        public string FeatureLabelsBackupName { get; set; } = "ShrinkProcessorFeatureLabelsBackup";
        public string BrushDeformWidthsBackupName { get; set; } = "ShrinkProcessorDeformWidthsBackup";

        /// <summary>Marks the whole part as not to be shrunk (true) or clears its marks (false).</summary>
        public void ResetNonShrinkLabels(ToothPart part, bool nonShrink)
        {
            if (part == null)
                return;
            double[] weights = part.GetDeformationWeights();
            for (int i = 0; i < weights.Length; i++)
                Mark(part, weights, i, nonShrink);
            part.SetDeformationWeights(weights);
        }

        /// <summary>Marks the part's vertices within the brush radius of the point under the mouse as not to be shrunk.</summary>
        public void ApplyShrinkByMouse(ViewerMouseEventArgs args, double brushRadius)
        {
            ToothPart part = args?.ViewerObject as ToothPart;
            Vec3 centre = args?.ObjectPartInfo?.LocationGlobal ?? Vec3.NaN;
            if (part == null || centre.isNaN_Or_Infinity)
                return;
            Vec3[] vertices = part.GetVerticesInWorld();
            double[] weights = part.GetDeformationWeights();
            for (int i = 0; i < vertices.Length; i++)
            {
                if ((vertices[i] - centre).GetLength() <= brushRadius)
                    Mark(part, weights, i, true);
            }
            part.SetDeformationWeights(weights);
            ReVisualizeDeformationWeights(part, SelectedPartsOnlyTextureChannel);
        }

        /// <summary>Shows the part's deformation weights (0 marked, 1 free) as 1D texture coordinates on the channel.</summary>
        public static void ReVisualizeDeformationWeights(ToothPart part, int textureChannel)
        {
            part.VisualizeVertexValuesByTextureCoordinates1D(textureChannel, 0.0, 1.0, 1f, FeatureLabel.NOFEATURELABELS, FeatureLabel.NOFEATURELABELS);
        }

        /// <summary>
        /// Marks, on the input parts of each applicable tooth (pontics only with includePontics),
        /// the vertices within the tooth's shrink radius (GingivaShrink_P_RadiusP) of its other
        /// parts' surfaces (or inside them), so that the body keeps its shape around the teeth.
        /// </summary>
        public void AutoApplyNonShrinkLabels(bool includePontics)
        {
            ApplyNonShrinkLabelsNearTeeth(t => t.GetConstructionParam(ConstructionParam.GingivaShrink_P_RadiusP, false), _UnChangeable, includePontics);
        }

        /// <summary>As AutoApplyNonShrinkLabels(bool), with one radius and label type for all teeth.</summary>
        public virtual void AutoApplyNonShrinkLabels(double radius, int ltype, bool includePontics)
        {
            ApplyNonShrinkLabelsNearTeeth(t => radius, (FeatureLabel)ltype, includePontics);
        }

        /// <summary>
        /// Shrinks the body: a copy of it, each vertex moved inward along its normal by the largest
        /// shrink offset (GingivaShrink_P_Offset) of the applicable teeth holding it, times the
        /// vertex's deformation weight; vertices labelled _UnChangeable stay. The copy becomes the
        /// part of the first modified type on every tooth holding the body (or the body itself when
        /// it is of that type already).
        /// </summary>
        public unsafe void FinalizeActionForGingiva(ToothPart body)
        {
            DentalBase.IMesh* source = body.GetMesh();
            ToothPartType shrunkType = GetModifiedParts()[0];
            List<Tooth> teeth = body.Teeth;
            double offset = teeth.Where(t => ApplicableTeeth.Contains(t))
                .Select(t => t.GetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, false))
                .Where(o => !double.IsNaN(o)).DefaultIfEmpty(0.0).Max();
            if (source == null || teeth.Count == 0)
                return;
            UndoActionStoreBackup(false);

            double[] weights = body.GetDeformationWeights();
            Vec3[] normals = MeshVertexNormals.Of(source);
            DentalBase.IMesh* shrunk = DentalBase.IMesh.Copy(source);
            for (int i = 0; i < shrunk->VertexCount; i++)
            {
                if (body.GetVertexFeatureLabel(i) != _UnChangeable)
                    shrunk->SetVertex(i, source->GetVertex(i) - normals[i] * (offset * weights[i]));
            }

            ToothPart result = body.PartType == shrunkType ? body : new ToothPart(shrunkType, body.Scene) { MatrixToWorld = body.MatrixToWorld };
            result.SetMesh(shrunk);
            if (result != body)
            {
                foreach (Tooth t in teeth)
                {
                    t.RemovePartByType(shrunkType);
                    t.AddPart(result);
                }
                body.Scene?.AddObject(result);
            }
            result.SetProcessorsUsed(GetType());
        }

        private void Mark(ToothPart part, double[] weights, int vertex, bool nonShrink)
        {
            Mark(part, weights, vertex, nonShrink, _UnChangeable);
        }

        private static void Mark(ToothPart part, double[] weights, int vertex, bool nonShrink, FeatureLabel label)
        {
            weights[vertex] = nonShrink ? 0.0 : 1.0;
            if (nonShrink)
                part.SetVertexFeatureLabel(vertex, label);
            else if (part.GetVertexFeatureLabel(vertex) == label)
                part.SetVertexFeatureLabel(vertex, FeatureLabel.None);
        }

        private void ApplyNonShrinkLabelsNearTeeth(Func<Tooth, double> radiusOf, FeatureLabel label, bool includePontics)
        {
            ToothPartTypeCollection bodyTypes = GetInputParts().Join(GetModifiedParts());
            foreach (Tooth t in ApplicableTeeth)
            {
                double radius = radiusOf(t);
                if (double.IsNaN(radius) || radius <= 0 || (!includePontics && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType)))
                    continue;
                List<Vec3[]> toothTriangles = t.Parts.Where(p => !bodyTypes.Contains(p.PartType)).SelectMany(p => CollisionDetectionService.GetWorldTriangles(p)).ToList();
                foreach (ToothPart body in t.GetAllPartsByType(bodyTypes))
                {
                    CVertexExtended[] vertices = Occlusions.Measure(body.GetVerticesInWorld(), toothTriangles).Vertices;
                    double[] weights = body.GetDeformationWeights();
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        if (vertices[i].Distance <= radius)
                            Mark(body, weights, i, true, label);
                    }
                    body.SetDeformationWeights(weights);
                }
            }
        }
    }
}
