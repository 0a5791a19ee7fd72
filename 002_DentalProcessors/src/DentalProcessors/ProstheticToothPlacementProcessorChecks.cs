using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// What the prosthetic tooth placement's pieces use and no piece declares: the state kept from before
    /// the run, the cervical margin check's measuring, the scaling and second molar rules, the library files.
    /// </summary>
    public partial class ProstheticToothPlacementProcessor
    {
        private DenturePresetProductionBlankAlignmentMode? m_SelectedDenturePresetProductionBlankAlignmentModeUpper;
        private DenturePresetProductionBlankAlignmentMode? m_SelectedDenturePresetProductionBlankAlignmentModeLower;

        /// <summary>The teeth of the jaw before the step ran: reconstruction type, whether a prosthetic tooth stood on it, its connectors to the mesial and to the distal neighbour.</summary>
        private readonly Dictionary<Tooth, Tuple<ReconstructionType, bool, bool, bool>> TeethInJawBeforeProcessorWasRun = new Dictionary<Tooth, Tuple<ReconstructionType, bool, bool, bool>>();

        /// <summary>The teeth the step took out of the jaw before its undo backup was stored.</summary>
        private readonly List<Tooth> TeethRemovedBeforeBackupWasStored = new List<Tooth>();

        private const string GingivalMarginIndicatorName = "ProstheticToothGingivalMarginBelowBaseMinThicknessIndicator";

        /// <summary>Takes the arrows of an earlier margin check out of the processor's scene.</summary>
        public static void ClearVisualizersForProstheticToothGingivalMarginBelowBaseMinThickness(IProcessor processor)
        {
            Scene scene = processor.GetScene();
            if (scene == null)
                return;
            foreach (ViewerObject marker in scene.ViewerObjects.Where(o => o.NameShort == GingivalMarginIndicatorName).ToList())
                scene.RemoveObject(marker, true);
        }

        /// <summary>
        /// The smallest distance from the prosthetic tooth's gingival margin (its vertices in the lowest tenth
        /// along its occlusal axis) down to the jaw scan (the gingiva and scan parts of its jaw): from each margin
        /// point straight against the occlusal axis to the first scan triangle hit. The margin point and the jaw
        /// point of that distance are given back. float.MaxValue without tooth, jaw scan or hit.
        /// </summary>
        private static unsafe float GetMinimumDistanceOfGingivalMarginToJaw(Tooth t, ref Vec3 gingivalMarginPoint, ref Vec3 firstPointBelow)
        {
            ToothPart tooth = t[ToothPartType.ToothPartProstheticToothType];
            if (tooth == null || tooth.VertexCount == 0 || t.Jaw == null)
                return float.MaxValue;
            var jawScan = new List<Vec3>();
            foreach (ToothPart scan in t.Jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.ScanOrPrep), t.IsUpper))
            {
                Vec3[] p = scan.GetVerticesInWorld();
                DentalBase.IMesh* mesh = scan.GetMesh();
                for (int i = 0; i < 3 * mesh->TriangleCount; i++)
                    jawScan.Add(p[mesh->Triangles[i]]);
            }
            Vec3 down = -tooth.AxisOcclusal.GetNormalized();
            Vec3[] vertices = tooth.GetVerticesInWorld();
            double low = vertices.Min(v => -v.Dot(down)), high = vertices.Max(v => -v.Dot(down));
            float best = float.MaxValue;
            foreach (Vec3 margin in vertices.Where(v => -v.Dot(down) <= low + (high - low) / 10))
                for (int i = 0; i + 2 < jawScan.Count; i += 3)
                {
                    // The ray margin + down * d meets the triangle (a, b, c) where d, u, v solve margin + down d = a + (b - a) u + (c - a) v.
                    Vec3 a = jawScan[i], e1 = jawScan[i + 1] - a, e2 = jawScan[i + 2] - a, q = down.Cross(e2);
                    double det = e1.Dot(q);
                    if (Math.Abs(det) < 1e-12)
                        continue;
                    Vec3 s = margin - a, r = s.Cross(e1);
                    double u = s.Dot(q) / det, v = down.Dot(r) / det, d = e2.Dot(r) / det;
                    if (u < 0 || v < 0 || u + v > 1 || d < 0 || d >= best)
                        continue;
                    best = (float)d;
                    gingivalMarginPoint = margin;
                    firstPointBelow = margin + down * d;
                }
            return best;
        }

        /// <summary>Whether the preset's teeth may be scaled to the model analysis: its sets carry no restriction here, so when the optionally scalable teeth are to be scaled.</summary>
        private static bool IsScalingAllowed(ProstheticToothPreset preset, bool scaleOptionallyScalableTeeth)
        {
            return preset != null && scaleOptionallyScalableTeeth;
        }

        /// <summary>
        /// Whether the second molar of the side is placed as the case signals it: when the jaw holds it or its
        /// twin in the antagonist jaw (the two are placed or left out together). Null without a jaw.
        /// </summary>
        private unsafe bool? Is2ndMolarPlacementPossible(ProstheticToothSet.PosteriorSet posteriorToothSet, CPlane* occlusalPlane, CPlane* finalSetupLineLower,
            Vec3 firstPremolarPositionLower, Vec3 stopLine, bool true_is_left_false_is_right)
        {
            Jaw jaw = GetJaw();
            if (jaw == null)
                return null;
            var molar = new Tooth(true_is_left_false_is_right ? 37 : 47);
            return jaw[molar.ToothNumber] != null || jaw[molar.ToothNumberInAntagonistJaw] != null;
        }

        /// <summary>The tooth's native model file in the library folder ("21.eoff" for tooth 21).</summary>
        public static string GetDefaultModelFilename(Tooth t, string directory)
        {
            return Path.Combine(directory, t.ToothNumber + ".eoff");
        }

        /// <summary>The tooth's STL model file in the library folder ("21.stl" for tooth 21).</summary>
        public static string GetDefaultModelFilenameSTL(Tooth t, string directory)
        {
            return Path.Combine(directory, t.ToothNumber + ".stl");
        }

        /// <summary>Whether the library's model of the tooth is locked (its file write-protected); null when the folder holds no model of it.</summary>
        public static bool? IsToothLibraryLocked(int toothNumber, string toothLibraryPath)
        {
            var tooth = new Tooth(toothNumber);
            string file = new[] { GetDefaultModelFilename(tooth, toothLibraryPath), GetDefaultModelFilenameSTL(tooth, toothLibraryPath) }.FirstOrDefault(File.Exists);
            if (file == null)
                return null;
            return (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0;
        }

        /// <summary>Lets go of the teeth the step kept, then of what is not managed.</summary>
        private void DisposeManagedAndUnmanagedRessources()
        {
            TeethInJawBeforeProcessorWasRun.Clear();
            TeethRemovedBeforeBackupWasStored.Clear();
            DisposeUnmanagedRessources();
        }

        /// <summary>The step holds no native memory of its own: nothing to free.</summary>
        private void DisposeUnmanagedRessources()
        {
        }
    }
}
