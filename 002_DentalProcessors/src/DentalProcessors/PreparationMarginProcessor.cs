/*
 * The margin step: the preparation margin is a closed line on the scan of the prepared tooth (the
 * search part); the part inside it, on the occlusal side, is made from the scan and is what the
 * bottom of the restoration is built on. The margin is the one the user drew (the closed spline),
 * else the one shown for the current tooth, else the detector's guess. The derived steps (endo,
 * post, wax-up bottom, emergence profile, virtual preparation ...) change the scan that is read
 * (the input parts), the part that is made (DetermineGenerateToothPartType) and the axis.
 * FinalizeActionForTooth makes the part where it is missing or the user drew a margin;
 * FinalizeAction makes the crown and inlay bottoms again on the teeth whose part was made anew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.Config;

namespace DentalProcessors
{
    public partial class PreparationMarginProcessor : IProcessor
    {
        /// <summary>The part types this step makes; a derived step replaces them in its constructor.</summary>
        public ToothPartTypeCollection m_ModifiedParts = new ToothPartTypeCollection(ToothPartType.Preparation);

        /// <summary>The margin shown for the current tooth (the detector's guess or the margin of its part), or null.</summary>
        public MeshCurveObjectDotNet m_PreparationMargin;

        /// <summary>The closed spline the user draws the margin with, or null.</summary>
        public SplineCurveDrawingInterface m_DrawInterfaceFreeClosed;

        public PreparationMarginDetector m_Detector = new PreparationMarginDetector();

        /// <summary>When set, FinalizeAction makes the crown and inlay bottoms again on the teeth whose part was made anew.</summary>
        public bool FinalizeActionAllowUpdateCrownBottomsAndInlayBottoms = true;

        protected Tooth _CurrentTooth;

        private readonly List<Tooth> m_TeethWithNewPart = new List<Tooth>();

        public PreparationMarginProcessor()
        {
            ControlTypeName = "DentalProcessorControls.PreparationMarginProcessorControl";
        }

        #region what is read and written

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Prep, ToothPartType.ImplantPrep, ToothPartType.ModelFixation);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return m_ModifiedParts;
        }

        /// <summary>The type of the part this step makes for the tooth: the first type it modifies.</summary>
        public virtual ToothPartType DetermineGenerateToothPartType(Tooth t)
        {
            return GetModifiedParts().FirstOrDefault();
        }

        /// <summary>The type a margin imported with the case is stored under.</summary>
        public virtual ToothPartType GetImportedMarginType()
        {
            return ToothPartType.ImportedMargins;
        }

        /// <summary>Whether an imported margin is taken without asking; null leaves it to the user.</summary>
        public virtual bool? AllowAutoAcceptImportedMargin(Tooth t)
        {
            return null;
        }

        /// <summary>The teeth the control names for the current tooth; null names the tooth itself.</summary>
        public virtual string GetToothDescriptionForDisplay()
        {
            return null;
        }

        /// <summary>Whether the margin's up and down buttons move it along the surface.</summary>
        public virtual bool UpdateMarginGeodesically => ApplicationSettings.PreparationMarginUpDownButtonGeodesically;

        #endregion

        #region the tooth in work

        /// <summary>The tooth whose margin is shown and edited; setting it shows that tooth's margin.</summary>
        public virtual Tooth CurrentTooth
        {
            get { return _CurrentTooth; }
            set
            {
                _CurrentTooth = value;
                RestoreMarginLine();
            }
        }

        /// <summary>The scan of the current tooth the margin lies on.</summary>
        public virtual ToothPart SearchPart => CurrentTooth == null ? null : GetPartForInput(CurrentTooth);

        private ToothPart SearchPartOf(Tooth t)
        {
            return t == CurrentTooth ? SearchPart : GetPartForInput(t);
        }

        /// <summary>
        /// Shows the margin of the current tooth's part made before (its margin line, found by the
        /// detector on that part), or none.
        /// </summary>
        public virtual void RestoreMarginLine()
        {
            m_PreparationMargin?.Dispose();
            m_PreparationMargin = null;
            ToothPart part = CurrentTooth?[DetermineGenerateToothPartType(CurrentTooth)];
            if (part != null && part.TriangleCount > 0)
                m_PreparationMargin = m_Detector.DetectMargin(part, new List<Vec3>());
        }

        /// <summary>The detector's margin on the tooth's scan near the clicked positions, or null.</summary>
        public virtual MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
        {
            return m_Detector.DetectMargin(SearchPartOf(t), clickedPositions);
        }

        #endregion

        #region applicability

        /// <summary>
        /// A tooth with a scan (with triangles) to draw on, offered first while it has no part of
        /// this step yet; the rest is the default rule.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPart input = GetPartForInput(t);
            if (input == null || input.TriangleCount == 0)
                return false;
            if (t[DetermineGenerateToothPartType(t)] == null)
                toothPriority = HighPriority;
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        #endregion

        #region insertion axis

        public virtual bool IsAxisInsertionDefinedForTooth(Tooth t)
        {
            return t.AxisInsertionDefined;
        }

        public virtual Vec3 GetAxisInsertionForTooth(Tooth t)
        {
            return t.AxisInsertion;
        }

        public virtual void SetAxisInsertionForTooth(Tooth t, Vec3 a)
        {
            t.AxisInsertion = a;
        }

        /// <summary>The direction the occlusal side lies in: the insertion axis, else the scan's occlusal axis, else the tooth's.</summary>
        private Vec3 OcclusalDirection(Tooth t, ToothPart search)
        {
            foreach (Vec3 axis in new[] { IsAxisInsertionDefinedForTooth(t) ? GetAxisInsertionForTooth(t) : Vec3.NaN, search.AxisOcclusal, t.AxisOcclusal })
            {
                if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                    return axis.GetNormalized();
            }
            return Vec3.NaN;
        }

        #endregion

        #region the run

        /// <summary>Stores the undo backup; the first applicable tooth is in work unless one is.</summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            m_TeethWithNewPart.Clear();
            if (CurrentTooth == null && ApplicableTeeth.Count > 0)
                CurrentTooth = ApplicableTeeth[0];
        }

        /// <summary>
        /// Makes the tooth's part where it is missing, or where the user drew a margin on the
        /// current tooth, and records this step on it.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            ToothPart part = t[DetermineGenerateToothPartType(t)];
            bool drawn = t == CurrentTooth && m_DrawInterfaceFreeClosed != null && m_DrawInterfaceFreeClosed.PointCount >= 3;
            if (drawn)
                part = GenerateToothPart(t, m_DrawInterfaceFreeClosed, true);
            else if (part == null)
            {
                MeshCurveObjectDotNet margin = t == CurrentTooth ? m_PreparationMargin : null;
                MeshCurveObjectDotNet guessed = margin == null ? GuessInitialMargin(t, new List<Vec3>()) : null;
                part = GenerateToothPart(t, margin ?? guessed, true);
                guessed?.Dispose();
            }
            part?.SetProcessorsUsed(GetType());
        }

        /// <summary>The crown and inlay bottoms on the teeth whose part was made anew are made again from it.</summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            if (FinalizeActionAllowUpdateCrownBottomsAndInlayBottoms && m_TeethWithNewPart.Count > 0)
            {
                UpdateBottoms(new CrownBottomProcessor());
                UpdateBottoms(new InlayBottomProcessor());
            }
        }

        private void UpdateBottoms(CrownBottomProcessor bottoms)
        {
            using (bottoms)
            {
                bottoms.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                bottoms.Teeth = m_TeethWithNewPart.Where(t => bottoms.GetPartToModify(t) != null).ToList();
                if (bottoms.Teeth.Count > 0)
                    bottoms.DoNonInteractivePrepareAndFinalizeAction();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_PreparationMargin?.Dispose();
                m_DrawInterfaceFreeClosed?.Dispose();
                m_Detector?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region making the part

        /// <summary>Makes the tooth's part inside the margin the user drew (through its points).</summary>
        public virtual ToothPart GenerateToothPart(Tooth t, SplineCurveDrawingInterface prepline, bool writePreprataionFeatureToScanData)
        {
            if (prepline == null)
                return null;
            using (var margin = new MeshCurveObjectDotNet(prepline.RenderPoints))
                return GenerateToothPart(t, margin, writePreprataionFeatureToScanData);
        }

        /// <summary>
        /// Makes (or makes again) the tooth's part from its scan: the triangles on the occlusal side
        /// of the margin. A vertex is on that side when it lies no lower along the occlusal
        /// direction than the margin where the margin passes nearest to it across that direction.
        /// The part gets the occlusal direction as its axis. Null (and nothing changed) without a
        /// scan, a margin of three points, a direction, or a triangle inside the margin.
        /// The scan's own data is not changed here, whatever writePreprataionFeatureToScanData says.
        /// </summary>
        public virtual unsafe ToothPart GenerateToothPart(Tooth t, MeshCurveObjectDotNet prepline, bool writePreprataionFeatureToScanData)
        {
            ToothPart search = SearchPartOf(t);
            if (search == null || search.TriangleCount == 0 || prepline == null || prepline.PointCount < 3)
                return null;
            // The margin and the direction (world coordinates) in the scan's coordinates, as its vertices are.
            Matrix4 toScan = search.MatrixToWorld.Inverse();
            return GenerateToothPartFrom(t, search, prepline.PointsGlobal.ConvertAll(toScan.Mult), toScan.MultDirMatrix(OcclusalDirection(t, search)).GetNormalized());
        }

        /// <summary>Makes the tooth's part from the scan inside the margin (in the scan's coordinates), on the axis's side.</summary>
        private unsafe ToothPart GenerateToothPartFrom(Tooth t, ToothPart search, List<Vec3> margin, Vec3 axis)
        {
            if (axis.isNaN_Or_Infinity)
                return null;
            IMesh* scan = search.GetMesh();
            var inside = new bool[scan->VertexCount];
            for (int v = 0; v < scan->VertexCount; v++)
                inside[v] = IsOnOcclusalSide(scan->GetVertex(v), margin, axis);
            var kept = new List<int>();
            for (int i = 0; i < scan->TriangleCount; i++)
            {
                if (inside[scan->Triangles[3 * i]] && inside[scan->Triangles[3 * i + 1]] && inside[scan->Triangles[3 * i + 2]])
                    kept.Add(i);
            }
            if (kept.Count == 0)
                return null;
            var newIndex = new Dictionary<int, int>();
            foreach (int i in kept)
                for (int c = 0; c < 3; c++)
                    if (!newIndex.ContainsKey(scan->Triangles[3 * i + c]))
                        newIndex.Add(scan->Triangles[3 * i + c], newIndex.Count);
            IMesh* mesh = IMesh.Create(newIndex.Count, kept.Count);
            foreach (KeyValuePair<int, int> v in newIndex)
                mesh->SetVertex(v.Value, scan->GetVertex(v.Key));
            for (int k = 0; k < kept.Count; k++)
                for (int c = 0; c < 3; c++)
                    mesh->Triangles[3 * k + c] = newIndex[scan->Triangles[3 * kept[k] + c]];

            ToothPartType type = DetermineGenerateToothPartType(t);
            ToothPart part = t[type];
            if (part == null)
            {
                part = new ToothPart(type, search.Scene);
                t.AddPart(part);
            }
            part.SetMesh(mesh);
            part.MatrixToWorld = search.MatrixToWorld;
            part.AxisOcclusal = search.MatrixToWorld.MultDirMatrix(axis).GetNormalized();
            if (!m_TeethWithNewPart.Contains(t))
                m_TeethWithNewPart.Add(t);
            return part;
        }

        /// <summary>Whether p lies no lower along the axis than the margin segment nearest to it across the axis.</summary>
        private static bool IsOnOcclusalSide(Vec3 p, List<Vec3> margin, Vec3 axis)
        {
            double nearest = double.MaxValue, marginHeight = 0;
            for (int i = 0; i < margin.Count; i++)
            {
                Vec3 a = margin[i], b = margin[(i + 1) % margin.Count];
                Vec3 ab = Across(b - a, axis), ap = Across(p - a, axis);
                double len2 = ab.Dot(ab);
                double s = len2 > 0 ? Math.Max(0, Math.Min(1, ap.Dot(ab) / len2)) : 0;
                double distance = (ap - ab * s).GetLength();
                if (distance < nearest)
                {
                    nearest = distance;
                    marginHeight = (a + (b - a) * s).Dot(axis);
                }
            }
            return p.Dot(axis) >= marginHeight - 1e-9;
        }

        private static Vec3 Across(Vec3 v, Vec3 axis)
        {
            return v - axis * v.Dot(axis);
        }

        #endregion
    }
}
