using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

#nullable enable

namespace DentalProcessors
{
    /// <summary>
    /// The backups of the articulator teeth's markings, kept with each part's mesh data: the deformation
    /// weights under a label, and a list of the marked vertices' positions, which still finds the marks when
    /// the weights no longer fit the mesh. And the click on a part, which marks or clears it whole.
    /// </summary>
    public partial class ArticulatorToothSelectionWithBrush
    {
        private const string MarkingsPointListMetadataLabel = "ArticulatorToothSelectionWithBrushMarkings";

        private static void StoreTempValuesBackup(ToothPart tp, string label)
        {
            tp.SetMeshData_DoubleArray(label, tp.GetDeformationWeights());
        }

        /// <summary>
        /// Puts back the weights kept under the label; false when there are none or they no longer fit the
        /// mesh.
        /// </summary>
        private static bool RestoreTempValuesBackup(ToothPart tp, string label)
        {
            double[]? weights = tp.GetMeshData_DoubleArray(label);
            if (weights == null || weights.Length != tp.VertexCount)
            {
                return false;
            }
            tp.SetDeformationWeights(weights);
            return true;
        }

        /// <summary>
        /// Keeps the positions (x, y, z in the part's mesh) of the marked vertices.
        /// </summary>
        private static unsafe void BackupMarkingsToMetaDataPointList(ToothPart tp)
        {
            double[] weights = tp.GetDeformationWeights();
            var points = new List<double>();
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] < DeformWeightBound)
                {
                    Vec3 v = tp.GetMesh()->GetVertex(i);
                    points.AddRange(new[] { v.x, v.y, v.z });
                }
            }
            tp.SetMeshData_DoubleArray(MarkingsPointListMetadataLabel, points.ToArray());
        }

        /// <summary>
        /// Marks the vertices at the kept positions (weight 0 and the label) and clears the others;
        /// ValueNotInizialized when no positions were kept.
        /// </summary>
        private static unsafe RetVal RestoreMeshMarkingsFromMetaDataPointList(ToothPart tp, FeatureLabel label)
        {
            double[]? points = tp.GetMeshData_DoubleArray(MarkingsPointListMetadataLabel);
            if (points == null)
            {
                return RetVal.ValueNotInizialized;
            }
            var marked = new HashSet<Vec3>();
            for (int i = 0; i + 2 < points.Length; i += 3)
            {
                marked.Add(new Vec3(points[i], points[i + 1], points[i + 2]));
            }
            double[] weights = new double[tp.VertexCount];
            for (int i = 0; i < weights.Length; i++)
            {
                bool isMarked = marked.Contains(tp.GetMesh()->GetVertex(i));
                weights[i] = isMarked ? 0.0 : 1.0;
                tp.SetVertexFeatureLabel(i, isMarked ? label : FeatureLabel.FEATURE_NONE);
            }
            tp.SetDeformationWeights(weights);
            return RetVal.Ok;
        }

        /// <summary>
        /// Whether the part keeps a backup of its markings (either form).
        /// </summary>
        public static bool IsBackupExists(ToothPart? tp)
        {
            return tp != null && (tp.GetMeshData_DoubleArray("ArticulatorToothSelectionWithBrushBackup") != null || tp.GetMeshData_DoubleArray(MarkingsPointListMetadataLabel) != null);
        }

        /// <summary>
        /// A click on a part: picking teeth or whole meshes marks the part whole, or clears it when it was
        /// marked whole; with the brush shown it paints as the brush does.
        /// </summary>
        private void OnOnMouseDownObject(object sender, OnMouseDownObjectArgs e)
        {
            if (!(sender is ToothPart tp))
            {
                return;
            }
            if (mClickSelectionMode == ClickSelectionMode.SelectByTeeth || mClickSelectionMode == ClickSelectionMode.SelectWholeMesh)
            {
                SelectToothPart(tp, !OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(tp));
                OcclusionsSelectionWithBrush.RevisualizeAccordingDeformWeights(tp, SelectedPartsOnlyTextureChannel);
            }
            else
            {
                OnMouseMoveOverObject(sender, e);
            }
            GC.KeepAlive(this);
        }
    }
}
