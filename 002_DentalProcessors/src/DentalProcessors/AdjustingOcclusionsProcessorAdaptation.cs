/*
 * The adaptation itself, computed on the meshes in world coordinates: occlusal (cut back where a
 * restoration comes closer to the antagonist than the desired distance, and bring its cusps into
 * occlusion) and approximal (the same against the mesial and distal neighbours). The occlusal
 * measurement and the cusps come from DentalOcclusion, the neighbour segmentation of the last
 * adapted part stays in tmpnts until DisposeNative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using DentalOcclusion;

namespace DentalProcessors
{
    public partial class AdjustingOcclusionsProcessor
    {
        /// <summary>How far around a lifted cusp or contact point the surface follows it, in mm (linearly less with the distance).</summary>
        private const double LiftRadius = 2.0;

        /// <summary>How close to the margin a corner of an unsegmented part counts as lying on it, in mm.</summary>
        private const double MarginTolerance = 0.1;

        /// <summary>
        /// The dynamic override wins; else the mean over the part's teeth of the dynamic retain
        /// distance when every tooth has one (both set valueComesFromDynamicParam); else the static
        /// distance.
        /// </summary>
        public virtual float GetDesiredDistanceToAntagonistDynamic(ToothPart p, ref bool valueComesFromDynamicParam)
        {
            valueComesFromDynamicParam = false;
            if (p == null || p.Tooth == null)
                return 0f;
            double v;
            if (this.overrideDistanceToAntagonistsDynamic.TryGetValue(p.ViewerObjectID, out v))
            {
                valueComesFromDynamicParam = true;
                return (float)v;
            }
            double sum = p.Teeth.Sum(t => t.GetConstructionParam(ConstructionParam.AdjustingOcclusions_RetainDistanceForDynamicOcclusions, false));
            if (!double.IsNaN(sum))
            {
                valueComesFromDynamicParam = true;
                return (float)(sum / p.Teeth.Count);
            }
            return this.GetDesiredDistanceToAntagonistStatic(p);
        }

        /// <summary>Cuts the restorations back where they come closer to the antagonist than the desired distance.</summary>
        public void CutOcclusions(bool dynamic)
        {
            this.Execute(dynamic, true);
        }

        /// <summary>Brings the cusps of the restorations into occlusion, then cuts them back to the desired distance.</summary>
        public void AutoAdjustOcclusions(bool dynamic)
        {
            this.Execute(dynamic, false);
        }

        /// <summary>
        /// Adapts the restorations of the jaw chosen by isAdaptRestorationsOnUpper to the antagonist
        /// (antagonist scans and the restorations of the other jaw). Dynamic occlusions ask their
        /// licence first and change nothing without it; jaw movements are not known here, so the
        /// antagonist stands where it is, with the dynamic distance.
        /// </summary>
        private void Execute(bool dynamicOcclusions, bool cutOnly)
        {
            if (dynamicOcclusions && !DynamicOcclusionsSupported)
                return;
            bool upper = this.isAdaptRestorationsOnUpper(dynamicOcclusions);
            this.PreparareAdaptationBackup(false);
            this.ReconstructionOnAntagonistUsedForAdaptation.Clear();
            foreach (ToothPart part in this.GetAllPartsToModify(false))
            {
                if (this.m_watchDog?.CancellationPending == true)
                    throw new UserBreakException();
                if (part.IsUpper != upper)
                    continue;
                List<Vec3[]> antagonist = this.GetAntagonistTriangles(part);
                if (antagonist.Count == 0)
                    continue;
                double desired = this.GetDesiredDistanceToAntagonist(part, dynamicOcclusions);
                if (double.IsNaN(desired))
                    desired = 0;
                if (!cutOnly)
                    this.LiftCusps(part, antagonist, desired);
                CutBack(part, Occlusions.Measure(GetWorldCorners(part), antagonist).Vertices, desired, null);
                if (this.RespectMinThicknessDuringCut)
                {
                    ToothPart marker = this.GetMinThicknessMarkerIfExists(part.Tooth);
                    if (marker != null)
                        MinThicknessMarkerMaker.AssureThickness(part, marker, this.m_watchDog);
                }
                part.SetMeshData_Int(dynamicOcclusions ? "AdjustingOcclusionsDynamicExecutedByUser" : "AdjustingOcclusionsExecutedByUser", 1);
            }
            this.FinishAdaptationBackup(false);
        }

        /// <summary>
        /// The antagonist of a part: the antagonist scans and the parts to modify of the teeth of the
        /// other jaw (their numbers are kept in ReconstructionOnAntagonistUsedForAdaptation).
        /// </summary>
        private List<Vec3[]> GetAntagonistTriangles(ToothPart part)
        {
            var triangles = new List<Vec3[]>();
            Jaw jaw = part.Jaw;
            if (jaw == null || part.IsUpper == null)
                return triangles;
            var used = new List<ToothPart>();
            foreach (Tooth t in jaw.Teeth.Where(t => t.IsUpper == !part.IsUpper))
            {
                foreach (ToothPart p in t.Parts.Where(p => p.PartType == ToothPartType.Antagonist && !used.Contains(p)))
                    used.Add(p);
                ToothPart restoration = this.GetPartToModify(t);
                if (restoration != null && !used.Contains(restoration))
                {
                    used.Add(restoration);
                    this.ReconstructionOnAntagonistUsedForAdaptation.Add(t.ToothNumber);
                }
            }
            foreach (ToothPart p in used)
                triangles.AddRange(CollisionDetectionService.GetWorldTriangles(p));
            return triangles;
        }

        /// <summary>
        /// Lifts each of the first five cusps that stands off the antagonist by more than the desired
        /// distance, when its gap is within the tooth's threshold for that cusp or it is the cusp that
        /// must reach occlusion (getCuspWithRequiredOcclusion; the nearest cusp when none is set): the
        /// cusp moves by its gap towards the antagonist, the surface around it (LiftRadius) with it.
        /// </summary>
        private void LiftCusps(ToothPart part, List<Vec3[]> antagonist, double desired)
        {
            Vec3[] corners = GetWorldCorners(part);
            RestorationTooth restoration = RestorationTooth.FindCusps(Occlusions.Measure(corners, antagonist), GetTriangles(part));
            int toothNumber = part.Tooth.ToothNumber;
            int required = this.getCuspWithRequiredOcclusion(toothNumber);
            if (required < 0)
                required = 1;
            var lift = new Vec3[corners.Length];
            foreach (RestorationToothCusp cusp in restoration.Cusps.Where(c => c.Number <= 5))
            {
                double gap = cusp.Tip.Distance - desired;
                if (gap <= 0 || (cusp.Number != required && gap > this.getCuspThreshold(toothNumber, cusp.Number)))
                    continue;
                Vec3 towards = (cusp.Tip.OnAntagonist - cusp.Tip.Position).GetNormalized() * gap;
                for (int i = 0; i < corners.Length; i++)
                {
                    double weight = 1 - (corners[i] - cusp.Tip.Position).GetLength() / LiftRadius;
                    if (weight > 0 && (towards * weight).GetLength() > lift[i].GetLength())
                        lift[i] = towards * weight;
                }
            }
            SetWorldCorners(part, corners.Select((c, i) => c + lift[i]).ToArray());
        }

        /// <summary>Moves each measured corner that lies closer than the desired distance (and is one of the given, when given) out to that distance.</summary>
        private static void CutBack(ToothPart part, CVertexExtended[] measured, double desired, Func<int, bool> only)
        {
            Vec3[] corners = GetWorldCorners(part);
            foreach (CVertexExtended v in measured)
            {
                if (v.Distance < desired && (only == null || only(v.Index)))
                    corners[v.Index] = v.OnAntagonist + v.AntagonistNormal * desired;
            }
            SetWorldCorners(part, corners);
        }

        /// <summary>
        /// Adapts each part that may be adapted approximally to its mesial and distal neighbours
        /// (their restoration, else their natural tooth or pontic): corners facing a neighbour closer
        /// than the desired distance are cut back to it, or with shapePreserving the whole part moves
        /// away by the deepest one; with pullToNeighbor the nearest facing corner is also pulled to
        /// the desired distance when its gap is within the pull depth (getPullApproximalDepthForCut,
        /// LiftRadius when not set). With blockoutNeighbors the neighbours used are kept per tooth.
        /// Returns the parts adapted.
        /// </summary>
        public unsafe List<ToothPart> AdaptApproximal(bool shapePreserving, bool pullToNeighbor, bool blockoutNeighbors)
        {
            var adapted = new List<ToothPart>();
            this.PreparareAdaptationBackup(true);
            this.blockedOutNeighbors = blockoutNeighbors ? new Dictionary<Tooth, ToothPart[]>() : null;
            double reach = this.getPullApproximalDepthForCut() > 0 ? this.getPullApproximalDepthForCut() : LiftRadius;
            foreach (ToothPart part in this.GetAllPartsToModify(false))
            {
                if (this.m_watchDog?.CancellationPending == true)
                    throw new UserBreakException();
                if (!this.IsPossibleApproximalAdaptablePartType(part, shapePreserving))
                    continue;
                List<KeyValuePair<byte, ToothPart>> neighbors = this.GetApproximalNeighbors(part);
                if (neighbors.Count == 0)
                    continue;
                double desired = this.GetDesiredDistanceToNeighbor(part);
                if (double.IsNaN(desired))
                    desired = 0;

                // Each corner faces the neighbour it is nearer to, when that one is within reach.
                Vec3[] corners = GetWorldCorners(part);
                var measured = neighbors.Select(n => Occlusions.Measure(corners, CollisionDetectionService.GetWorldTriangles(n.Value)).Vertices).ToList();
                this.DisposeNative();
                this.tmpnts = NeighborToothSegmentation.Create(corners.Length);
                for (int i = 0; i < corners.Length; i++)
                {
                    int nearest = Enumerable.Range(0, neighbors.Count).OrderBy(k => measured[k][i].Distance).First();
                    if (measured[nearest][i].Distance <= desired + reach)
                        this.tmpnts->Labels[i] = neighbors[nearest].Key;
                }

                for (int k = 0; k < neighbors.Count; k++)
                {
                    byte label = neighbors[k].Key;
                    Func<int, bool> facing = i => this.tmpnts->Labels[i] == label;
                    CVertexExtended[] facingCorners = measured[k].Where(v => facing(v.Index)).ToArray();
                    if (facingCorners.Length == 0)
                        continue;
                    CVertexExtended deepest = facingCorners.OrderBy(v => v.Distance).First();
                    if (deepest.Distance < desired)
                    {
                        if (shapePreserving)
                            MoveAll(part, deepest.AntagonistNormal * (desired - deepest.Distance));
                        else
                            CutBack(part, measured[k], desired, facing);
                    }
                    else if (pullToNeighbor && deepest.Distance - desired <= reach)
                    {
                        Vec3 towards = (deepest.OnAntagonist - deepest.Position).GetNormalized() * (deepest.Distance - desired);
                        Vec3[] now = GetWorldCorners(part);
                        SetWorldCorners(part, now.Select(c => c + towards * Math.Max(0, 1 - (c - deepest.Position).GetLength() / LiftRadius)).ToArray());
                    }
                }
                part.SetMeshData_Int("AdjustingNeighboringTeethExecutedByUser", 1);
                adapted.Add(part);
                if (this.blockedOutNeighbors != null)
                    this.blockedOutNeighbors[part.Tooth] = neighbors.Select(n => n.Value).ToArray();
            }
            this.FinishAdaptationBackup(true);
            return adapted;
        }

        /// <summary>
        /// The mesial and distal neighbours of the part's teeth that do not hold the part, each with
        /// the part it is adapted to: the neighbour's part to modify, else its first restoration,
        /// natural tooth or pontic part.
        /// </summary>
        private List<KeyValuePair<byte, ToothPart>> GetApproximalNeighbors(ToothPart part)
        {
            var result = new List<KeyValuePair<byte, ToothPart>>();
            ToothPartTypeCollection types = ToothPartTypeCollection.Reconstructions.Join(new ToothPartTypeCollection(ToothPartType.Natural, ToothPartType.NaturalEndo, ToothPartType.Pontic));
            foreach (Tooth t in part.Teeth)
            {
                foreach (var side in new[] { new KeyValuePair<byte, Tooth>(NeighborToothSegmentation.Mesial, t.MesialNeighbor), new KeyValuePair<byte, Tooth>(NeighborToothSegmentation.Distal, t.DistalNeighbor) })
                {
                    Tooth n = side.Value;
                    if (n == null || part.Teeth.Contains(n))
                        continue;
                    ToothPart surface = (this.ApplicableTeeth.Contains(n) ? this.GetPartToModify(n) : null) ?? n.GetPartByType(types);
                    if (surface != null && surface != part && surface.TriangleCount > 0 && !result.Any(r => r.Value == surface))
                        result.Add(new KeyValuePair<byte, ToothPart>(side.Key, surface));
                }
            }
            return result;
        }

        /// <summary>
        /// Marks on the unsegmented scan of each applicable tooth the corners that lie on the
        /// tooth's preparation margin (within MarginTolerance of a margin corner) as CervicalMargin,
        /// after putting the scan's labels as they were into the list.
        /// </summary>
        public void MarkPreparationMarginOnUnsegmentedParts(List<FeatureLabelBackup> out_FeatureLabelBackup)
        {
            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart margin = t[ToothPartType.Margin];
                ToothPart scan = t.GetPartByType(ToothPartTypeCollection.Unsegmented);
                if (margin == null || scan == null || margin.VertexCount == 0)
                    continue;
                out_FeatureLabelBackup.Add(new FeatureLabelBackup(scan));
                Vec3[] marginCorners = GetWorldCorners(margin);
                Vec3[] corners = GetWorldCorners(scan);
                for (int i = 0; i < corners.Length; i++)
                {
                    if (marginCorners.Any(m => (m - corners[i]).GetLength() <= MarginTolerance))
                        scan.SetVertexFeatureLabel(i, FeatureLabel.CervicalMargin);
                }
            }
        }

        /// <summary>
        /// Keeps the part out of the minimal thickness markers of its approximal neighbours (made
        /// where missing, kept in extrudedMinThicknessOfNeighs), on both sides unless one is skipped.
        /// A given distance is kept from the markers in addition (the part is assured against them
        /// and then cut back to that distance).
        /// </summary>
        private void AdaptToothPartToApproximalMinThicknessMarkers(ToothPart tp, double? distance, bool skipMesial, bool skipDistal)
        {
            if (tp == null)
                return;
            if (this.extrudedMinThicknessOfNeighs == null)
                this.extrudedMinThicknessOfNeighs = new Dictionary<Tooth, ViewerObject>();
            foreach (Tooth t in tp.Teeth.ToList())
            {
                foreach (Tooth n in new[] { skipMesial ? null : t.MesialNeighbor, skipDistal ? null : t.DistalNeighbor })
                {
                    if (n == null || tp.Teeth.Contains(n))
                        continue;
                    ToothPart marker = MinThicknessMarkerMaker.GetMarker(n, this.ProcessorException, this.m_watchDog);
                    if (marker == null)
                        continue;
                    this.extrudedMinThicknessOfNeighs[n] = marker;
                    MinThicknessMarkerMaker.AssureThickness(tp, marker, this.m_watchDog);
                    if (distance > 0)
                        CutBack(tp, Occlusions.Measure(GetWorldCorners(tp), CollisionDetectionService.GetWorldTriangles(marker)).Vertices, distance.Value, null);
                }
            }
        }

        /// <summary>
        /// The restoration against its shape collider (a part it must not enter). Simulated, it only
        /// records whether the collider was entered (ShapeColliderWasViolatedBefore); applied, the
        /// corners inside are moved out onto the collider, everywhere or only around the deepest one
        /// (LiftRadius). INPUT_INCOMPLETE without a restoration or collider.
        /// </summary>
        private static RetVal ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(RestorationPartInfo ri, bool everywhere, bool simulate)
        {
            if (ri?.RestorationPart == null || ri.ShapeCollider == null)
                return RetVal.INPUT_INCOMPLETE;
            CVertexExtended[] measured = Occlusions.Measure(GetWorldCorners(ri.RestorationPart), CollisionDetectionService.GetWorldTriangles(ri.ShapeCollider)).Vertices;
            CVertexExtended[] inside = measured.Where(v => v.Distance < 0).ToArray();
            if (simulate)
            {
                ri.ShapeColliderWasViolatedBefore = inside.Length > 0;
                return RetVal.OK;
            }
            if (inside.Length == 0)
                return RetVal.OK;
            Vec3 deepest = inside.OrderBy(v => v.Distance).First().Position;
            CutBack(ri.RestorationPart, measured, 0, i => everywhere || (measured[i].Position - deepest).GetLength() <= LiftRadius);
            return RetVal.OK;
        }

        /// <summary>Releases the neighbour segmentation of the last approximal adaptation.</summary>
        private unsafe void DisposeNative()
        {
            NeighborToothSegmentation.Free(this.tmpnts);
            this.tmpnts = null;
        }

        private static unsafe Vec3[] GetWorldCorners(ToothPart part)
        {
            IMesh* mesh = part.GetMesh();
            var corners = new Vec3[mesh == null ? 0 : mesh->VertexCount];
            for (int i = 0; i < corners.Length; i++)
                corners[i] = part.MatrixToWorld.Mult(mesh->GetVertex(i));
            return corners;
        }

        private static unsafe void SetWorldCorners(ToothPart part, Vec3[] corners)
        {
            IMesh* mesh = part.GetMesh();
            Matrix4 toPart = part.MatrixToWorld.Inverse();
            for (int i = 0; i < corners.Length; i++)
                mesh->SetVertex(i, toPart.Mult(corners[i]));
        }

        private static unsafe int[] GetTriangles(ToothPart part)
        {
            IMesh* mesh = part.GetMesh();
            var triangles = new int[mesh == null ? 0 : mesh->TriangleCount * 3];
            for (int i = 0; i < triangles.Length; i++)
                triangles[i] = mesh->Triangles[i];
            return triangles;
        }

        private static void MoveAll(ToothPart part, Vec3 offset)
        {
            SetWorldCorners(part, GetWorldCorners(part).Select(c => c + offset).ToArray());
        }
    }
}
