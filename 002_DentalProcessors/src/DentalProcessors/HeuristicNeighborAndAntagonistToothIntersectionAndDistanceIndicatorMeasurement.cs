/*
 * The measurement behind the indicator: for each tooth with the chosen part, its left and right
 * neighbour and its antagonist, each pair once, with the signed heuristic distance between the two
 * parts (negative: they intersect) and the points it runs between; and the handlers on the teeth's
 * parts that start the update timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalOcclusion;

namespace DentalProcessors
{
    public partial class HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator
    {
        /// <summary>
        /// Measures every pair of a given tooth with its left neighbour, right neighbour and
        /// antagonist that both carry the chosen part, unless IgnoreIntersection says to skip the
        /// pair, and keeps the pairs whose distance lies within RangeLimitMin..RangeLimitMax (by
        /// default only intersections). No given tooth left leaves no data.
        /// </summary>
        public void UpdateData()
        {
            List<Tooth> teeth = AliveTeeth(m_teeth);
            if (teeth.Count == 0)
            {
                m_cachedData = null;
                return;
            }
            var data = new List<DistanceInformation>();
            foreach (Tooth t in teeth)
            {
                ToothPart part = t.GetPartByType(m_toothPartTypeToConsider);
                Tooth antagonist = t.Jaw?[t.ToothNumberInAntagonistJaw];
                foreach (Tooth other in new[] { t.LeftNeighbor, t.RightNeighbor, antagonist })
                {
                    ToothPart otherPart = other?.GetPartByType(m_toothPartTypeToConsider);
                    if (part == null || otherPart == null || otherPart == part)
                        continue;
                    if (m_IgnoreIntersectionFunc != null && m_IgnoreIntersectionFunc(t, other))
                        continue;
                    DistanceInformation info = Measure(t, part, other, otherPart);
                    if (info != null && !data.Contains(info) && info.heuristicDistance >= m_rangeLimitMin && info.heuristicDistance <= m_rangeLimitMax)
                        data.Add(info);
                }
            }
            m_cachedData = data;
        }

        /// <summary>
        /// The signed distance between the two parts' surfaces, heuristically: the corner of either
        /// part (or the middle of an edge's stretch through the other, where the surfaces cross)
        /// that lies deepest inside the other; apart, their nearest points (corner to triangle, or
        /// edge to edge). Null when a part has no triangles.
        /// </summary>
        private static DistanceInformation Measure(Tooth tooth1, ToothPart part1, Tooth tooth2, ToothPart part2)
        {
            List<Vec3[]> triangles1 = CollisionDetectionService.GetWorldTriangles(part1);
            List<Vec3[]> triangles2 = CollisionDetectionService.GetWorldTriangles(part2);
            if (triangles1.Count == 0 || triangles2.Count == 0)
                return null;
            CVertexExtended first = Occlusions.Measure(part1.GetVerticesInWorld().Concat(CollisionDetectionService.CrossingMidpoints(triangles1, triangles2)).ToArray(), triangles2).Vertices.OrderBy(v => v.Distance).First();
            CVertexExtended second = Occlusions.Measure(part2.GetVerticesInWorld().Concat(CollisionDetectionService.CrossingMidpoints(triangles2, triangles1)).ToArray(), triangles1).Vertices.OrderBy(v => v.Distance).First();
            var info = new DistanceInformation { tooth1 = tooth1, tooth2 = tooth2 };
            if (first.Distance <= second.Distance)
            {
                info.heuristicDistance = first.Distance;
                info.pointOnTooth1 = first.Position;
                info.pointOnTooth2 = first.OnAntagonist;
            }
            else
            {
                info.heuristicDistance = second.Distance;
                info.pointOnTooth1 = second.OnAntagonist;
                info.pointOnTooth2 = second.Position;
            }
            foreach (Vec3[] a in triangles1)
            {
                foreach (Vec3[] b in triangles2)
                {
                    for (int i = 0; info.heuristicDistance > 0 && i < 9 && CollisionDetectionService.BoxesOverlap(a, b, info.heuristicDistance); i++)
                    {
                        double d = CollisionDetectionService.SegmentDistance(a[i / 3], a[(i / 3 + 1) % 3], b[i % 3], b[(i % 3 + 1) % 3], out Vec3 on1, out Vec3 on2);
                        if (d < info.heuristicDistance)
                        {
                            info.heuristicDistance = d;
                            info.pointOnTooth1 = on1;
                            info.pointOnTooth2 = on2;
                        }
                    }
                }
            }
            return info;
        }

        private static List<Tooth> AliveTeeth(List<WeakReference> teeth)
        {
            return teeth == null ? new List<Tooth>() : teeth.Select(w => w.Target as Tooth).Where(t => t != null).ToList();
        }

        /// <summary>A change of the chosen part of one of the teeth (its mesh, its visibility, the mouse on it) starts the update.</summary>
        private void RegisterEventHandlers(List<WeakReference> teeth)
        {
            foreach (Tooth t in AliveTeeth(teeth))
            {
                ToothPart part = t.GetPartByType(m_toothPartTypeToConsider);
                if (part == null)
                    continue;
                part.OnMeshChanged += OnMeshChanged;
                part.OnVisibilityChanged += OnVisibilityChanged;
                part.OnMouseInOut += OnMouseInOut;
            }
        }

        private void UnregisterEventHandlers(List<WeakReference> teeth)
        {
            foreach (Tooth t in AliveTeeth(teeth))
            {
                ToothPart part = t.GetPartByType(m_toothPartTypeToConsider);
                if (part == null)
                    continue;
                part.OnMeshChanged -= OnMeshChanged;
                part.OnVisibilityChanged -= OnVisibilityChanged;
                part.OnMouseInOut -= OnMouseInOut;
            }
        }
    }
}
