using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalProcessors
{
    public partial class MultiToothSegmentationProcessor
    {
        /// <summary>
        /// Frees the native segmentation buffers the processor holds (compressed segmentation, margins,
        /// last seed points, deformation backup); each pointer is cleared.
        /// </summary>
        private unsafe void ReleaseUnmanagedResources()
        {
            if (_compressedSegmentation != null)
                Marshal.FreeHGlobal((IntPtr)_compressedSegmentation);
            if (_segmentedMargins != null)
                Marshal.FreeHGlobal((IntPtr)_segmentedMargins);
            if (_toothSegmentationLastSeedPoints != null)
                Marshal.FreeHGlobal((IntPtr)_toothSegmentationLastSeedPoints);
            if (deformationBackup != null)
                Marshal.FreeHGlobal((IntPtr)deformationBackup);
            _compressedSegmentation = null;
            _segmentedMargins = null;
            _toothSegmentationLastSeedPoints = null;
            deformationBackup = null;
        }

        /// <summary>
        /// Finds where the teeth stand on the input scan. The detection on the scan is the kernel's; here a
        /// tooth is found where its position is known: its centre, else the centre of the parts that belong
        /// to it alone (an earlier segmentation). Null without an input scan with triangles. Whether the scan
        /// was split into its topological components is not found here (false).
        /// </summary>
        public virtual Dictionary<Tooth, Vec3> PerformAutoDetection(List<Tooth> teeth, ToothPart tpInput, ref bool? detectedTopologicalComponentsMode, CancellationToken cancelToken, string ProcessorTypeOrOtherRequestReasonForLoggingAndRPC, IProgress<string> progress)
        {
            if (tpInput is null || tpInput.TriangleCount == 0)
                return null;
            cancelToken.ThrowIfCancellationRequested();
            detectedTopologicalComponentsMode = false;
            var found = new Dictionary<Tooth, Vec3>();
            foreach (Tooth t in teeth)
            {
                List<ToothPart> own = t.Parts.Where(p => p.TriangleCount > 0 && p.Teeth.Count == 1).ToList();
                Vec3? at = t.Center ?? (own.Count > 0 ? own.Aggregate(Vec3.Zero, (sum, p) => sum + p.GetCenter()) / own.Count : (Vec3?)null);
                if (at.HasValue && !at.Value.isNaN_Or_Infinity)
                    found[t] = at.Value;
            }
            progress?.Report(ProcessorTypeOrOtherRequestReasonForLoggingAndRPC);
            return found;
        }

        /// <summary>
        /// Forgets the user's correction of the tooth's segmentation kept with the input scan: the
        /// correction and the margin curve (with its mesh data); the user's occlusal axis too when asked.
        /// </summary>
        public void ClearCorrection(Tooth t, bool alsoUserDefinedOcclusalAxis)
        {
            ToothPart tp = GetCurrentInputPart(t);
            if (tp is not null)
                tp.ClearMeshData(GetCorrectionMetaDataKey(t));
            RemoveSegmentedMarginDrawingInterface(t, true);
            if (alsoUserDefinedOcclusalAxis)
                SetDefinedOcclusalAxisOrNaNOrZero(t, Vec3.NaN);
        }

        /// <summary>
        /// Makes the curve of the tooth's segmentation margin: the one kept with the input scan, or (none
        /// kept, or the tooth segmented right now) the open border of the segmented tooth, which is then
        /// kept with the scan. False without an input scan or a margin.
        /// </summary>
        protected virtual unsafe bool CreateSegmentedMarginDrawingInterface(Tooth t, Viewer viewer, ref SplineCurveDrawingInterface segmentMargin, bool addToViewer, bool assumeCurrentToothWasSegmentedRightNow)
        {
            ToothPart input = GetCurrentInputPart(t);
            if (input is null)
                return false;
            string key = CorrectionMetaDataKeyForSplineCurve + t.ToothNumber;
            SplineCurveDrawingInterface margin = assumeCurrentToothWasSegmentedRightNow ? null : SplineCurveDrawingInterface.RestoreSplineCurveFromMeshMetaData(input, key, false);
            if (margin is null)
            {
                ToothPart segmented = GetSegmentedToothPart(t);
                List<Vec3> border = segmented is null ? new List<Vec3>() : OpenBorder(segmented);
                if (border.Count < 3)
                    return false;
                margin = new SplineCurveDrawingInterface();
                margin.Points.AddRange(border);
                margin.StoreSplineCurveToMeshMetaData(input, key);
            }
            InitializeSplineCurveParameters(margin, input);
            if (addToViewer)
                viewer?.AddObject(margin);
            StoreSegmentedMarginDrawingInterface(t, margin);
            segmentMargin = margin;
            return true;
        }

        /// <summary>
        /// The first loop of edges that only one triangle of the part holds (world coordinates, in order);
        /// empty for a closed mesh.
        /// </summary>
        private static unsafe List<Vec3> OpenBorder(ToothPart part)
        {
            var loop = new List<Vec3>();
            IMesh* mesh = part.GetMesh();
            if (mesh == null)
                return loop;
            var edgeCount = new Dictionary<(int, int), int>();
            var next = new Dictionary<int, int>();
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * i + k], b = mesh->Triangles[3 * i + (k + 1) % 3];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    edgeCount[key] = edgeCount.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * i + k], b = mesh->Triangles[3 * i + (k + 1) % 3];
                    if (edgeCount[(Math.Min(a, b), Math.Max(a, b))] == 1)
                        next[a] = b;
                }
            }
            if (next.Count == 0)
                return loop;
            int start = next.Keys.Min(), v = start;
            do
            {
                loop.Add(part.MatrixToWorld.Mult(mesh->GetVertex(v)));
                if (!next.TryGetValue(v, out v))
                    break;
            }
            while (v != start && loop.Count <= next.Count);
            return loop;
        }

        /// <summary>
        /// Makes the tooth's restorative tooth model from its segmented tooth: a copy of the segmented mesh,
        /// placed where it is, of the type asked for (the restorative model when none is asked), in place of
        /// the tooth's part of that type, marked as made by the processor (when one is given). Asked for the
        /// segmented part's own type, the segmented part is the model. Null without a segmented part with
        /// triangles. No notification is sent here.
        /// </summary>
        public static unsafe ToothPart GenerateRestorativeToothModelFromSegmentedToothModel(Tooth t, ToothPart segmented, ToothPartType? requestedPartType, bool orthoRestorativePlan, bool sendNotificationEmail, MultiToothSegmentationProcessor processor)
        {
            if (t is null || segmented is null || segmented.TriangleCount == 0)
                return null;
            ToothPartType type = requestedPartType ?? ToothPartType.RestorativeModel;
            if (type == segmented.PartType)
                return segmented;
            t.RemovePartByType(type);
            var model = new ToothPart(type, segmented.Scene);
            model.SetMesh(IMesh.Copy(segmented.GetMesh()));
            model.MatrixToWorld = segmented.MatrixToWorld;
            t.AddPart(model);
            if (processor is not null)
                model.SetProcessorsUsed(processor.GetType());
            return model;
        }

        /// <summary>The mean height (mm) of a tooth's anatomical crown by its position in the quadrant (1 central incisor ... 8 third molar).</summary>
        private static readonly double[] CrownHeightByPosition = { 0, 10, 9, 10.5, 8.5, 8, 7.5, 7, 7 };

        /// <summary>
        /// Cuts the segmented tooth's mesh below its cervical border (the axis in the mesh's own frame): the
        /// border lies the crown height of a tooth of the number below the mesh's top along the axis, and the
        /// triangles wholly below it are taken off (their corners stay). Error for a mesh without triangles.
        /// </summary>
        public static unsafe RetVal RemoveSegmentedToothPartBelowCervicalBorder(IMesh* mesh, Vec3 axisOcclusal, int toothNumber)
        {
            if (mesh == null || mesh->TriangleCount == 0)
                return RetVal.Error;
            Vec3 axis = axisOcclusal.GetNormalized();
            double border = double.MinValue;
            for (int i = 0; i < mesh->VertexCount; i++)
                border = Math.Max(border, mesh->GetVertex(i).Dot(axis));
            border -= CrownHeightByPosition[Math.Max(1, Math.Min(8, Tooth.GetPositionInQuadrant(toothNumber)))];
            int kept = 0;
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                bool below = true;
                for (int k = 0; k < 3; k++)
                    below &= mesh->GetVertex(mesh->Triangles[3 * t + k]).Dot(axis) < border;
                for (int k = 0; !below && k < 3; k++)
                    mesh->Triangles[3 * kept + k] = mesh->Triangles[3 * t + k];
                kept += below ? 0 : 1;
            }
            mesh->TriangleCount = kept;
            return RetVal.Ok;
        }

        /// <summary>
        /// Makes the gingiva of the scan copy: the triangles that belong to the segmented teeth (all three
        /// corners where corners of a segmented tooth lie) are taken out of the copy.
        /// </summary>
        private unsafe void GenerateGingivaAfterSegmentation(ToothPart gingiva, List<ToothPart> segmentedTeeth)
        {
            var toothCorners = new HashSet<(double, double, double)>();
            foreach (ToothPart tooth in segmentedTeeth)
            {
                IMesh* tm = tooth.GetMesh();
                for (int i = 0; tm != null && i < tm->VertexCount; i++)
                    toothCorners.Add(Rounded(tooth.MatrixToWorld.Mult(tm->GetVertex(i))));
            }
            IMesh* mesh = gingiva.GetMesh();
            if (mesh == null)
                return;
            var kept = new List<int>();
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                bool ofTooth = true;
                for (int k = 0; k < 3 && ofTooth; k++)
                    ofTooth = toothCorners.Contains(Rounded(gingiva.MatrixToWorld.Mult(mesh->GetVertex(mesh->Triangles[3 * i + k]))));
                if (!ofTooth)
                    kept.Add(i);
            }
            IMesh* result = IMesh.Create(mesh->VertexCount, kept.Count);
            for (int i = 0; i < mesh->VertexCount; i++)
                result->SetVertex(i, mesh->GetVertex(i));
            for (int i = 0; i < kept.Count; i++)
                for (int k = 0; k < 3; k++)
                    result->Triangles[3 * i + k] = mesh->Triangles[3 * kept[i] + k];
            gingiva.SetMesh(result);
        }

        private static (double, double, double) Rounded(Vec3 p)
        {
            return (Math.Round(p.x, 6), Math.Round(p.y, 6), Math.Round(p.z, 6));
        }
    }
}
