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
        /// The signed distance between the two parts, heuristically from their corners: the corner
        /// of either part that lies deepest inside, or nearest to, the other; null when a part has
        /// no triangles.
        /// </summary>
        private static DistanceInformation Measure(Tooth tooth1, ToothPart part1, Tooth tooth2, ToothPart part2)
        {
            List<Vec3[]> triangles1 = CollisionDetectionService.GetWorldTriangles(part1);
            List<Vec3[]> triangles2 = CollisionDetectionService.GetWorldTriangles(part2);
            if (triangles1.Count == 0 || triangles2.Count == 0)
                return null;
            CVertexExtended first = Occlusions.Measure(part1.GetVerticesInWorld(), triangles2).Vertices.OrderBy(v => v.Distance).First();
            CVertexExtended second = Occlusions.Measure(part2.GetVerticesInWorld(), triangles1).Vertices.OrderBy(v => v.Distance).First();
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
