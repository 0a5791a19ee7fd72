using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    /// <summary>
    /// The collision test itself, computed on the parts' meshes in world coordinates, and the
    /// checks against the bone reduction profiles.
    /// </summary>
    public partial class CollisionDetectionService
    {
        /// <summary>
        /// Two parts collide when their meshes intersect or come closer than safetyDistance: a
        /// triangle of one crosses a triangle of the other, or a corner of one lies within
        /// safetyDistance of a triangle of the other, or an edge of one within it of an edge of the
        /// other, or one lies wholly inside the other. A part never collides with itself; a part
        /// without a mesh collides with nothing.
        /// </summary>
        public static bool DoToothPartsCollide(ToothPart tp1, ToothPart tp2, double safetyDistance)
        {
            if (tp1 == null || tp2 == null || tp1 == tp2)
                return false;
            List<Vec3[]> a = GetWorldTriangles(tp1);
            List<Vec3[]> b = GetWorldTriangles(tp2);
            double margin = Math.Max(0, safetyDistance);
            if (a.Count == 0 || b.Count == 0 || !BoxesOverlap(a.SelectMany(t => t), b.SelectMany(t => t), margin))
                return false;
            foreach (Vec3[] ta in a)
            {
                foreach (Vec3[] tb in b)
                {
                    if (BoxesOverlap(ta, tb, margin) && TrianglesCollide(ta, tb, margin))
                        return true;
                }
            }
            return IsInside(a[0][0], tp2) || IsInside(b[0][0], tp1);
        }

        /// <summary>Whether the point (world coordinates) lies inside the part's closed mesh: rays both ways cross it an odd number of times (an open sheet on one side does not hold it).</summary>
        internal static unsafe bool IsInside(Vec3 point, ToothPart part)
        {
            Vec3[] corners = part.GetVerticesInWorld();
            var direction = new Vec3(0.19, 0.37, 0.91);
            return LoadAttachmentProcessor.IsInside(corners, part.GetMesh(), point, direction) && LoadAttachmentProcessor.IsInside(corners, part.GetMesh(), point, direction * -1);
        }

        // The bone reduction profiles are what the bone reduction profile step leaves in the case:
        // the bone pillar parts (reverting a reduction removes its pillar).

        public static List<ToothPart> GetNervePartsCollidingWithBoneReductionProfiles(Jaw jaw, Scene scene)
        {
            return GetPartsCollidingWithBoneReductionProfiles(jaw, ToothPartTypeCollection.ImplantPlanningNerveToothParts);
        }

        public static List<ToothPart> GetSinusSegmentationObjectsCollidingWithBoneReductionProfiles(Jaw jaw, Scene scene)
        {
            return GetPartsCollidingWithBoneReductionProfiles(jaw, new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject));
        }

        public static List<ToothPart> GetGenericCollisionObjectsCollidingWithBoneReductionProfiles(Jaw jaw, Scene scene)
        {
            return GetPartsCollidingWithBoneReductionProfiles(jaw, new ToothPartTypeCollection(ToothPartType.ImplantPlanningGenericCollisionObject));
        }

        /// <summary>The parts of the given types that touch a bone reduction profile, each once; none without implant planning data.</summary>
        private static List<ToothPart> GetPartsCollidingWithBoneReductionProfiles(Jaw jaw, ToothPartTypeCollection partTypes)
        {
            if (jaw == null || jaw.ImplantPlanningData == null)
                return new List<ToothPart>();
            List<ToothPart> profiles = jaw.AllPartsOfType(ToothPartType.ImplantPlanningBonePillarObject);
            return jaw.AllPartsOfTypes(partTypes).Where(part => profiles.Any(profile => DoToothPartsCollide(part, profile, 0))).ToList();
        }

        internal static unsafe List<Vec3[]> GetWorldTriangles(ViewerObject part)
        {
            var triangles = new List<Vec3[]>();
            DentalBase.IMesh* mesh = part.GetMesh();
            if (mesh == null)
                return triangles;
            var vertices = new Vec3[mesh->VertexCount];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = part.MatrixToWorld.Mult(mesh->GetVertex(i));
            for (int i = 0; i < mesh->TriangleCount; i++)
                triangles.Add(new[] { vertices[mesh->Triangles[3 * i]], vertices[mesh->Triangles[3 * i + 1]], vertices[mesh->Triangles[3 * i + 2]] });
            return triangles;
        }

        /// <summary>Whether the bounding boxes of the two point sets, the first grown by margin, overlap.</summary>
        internal static bool BoxesOverlap(IEnumerable<Vec3> a, IEnumerable<Vec3> b, double margin)
        {
            return a.Min(p => p.x) - margin <= b.Max(p => p.x) && b.Min(p => p.x) <= a.Max(p => p.x) + margin
                && a.Min(p => p.y) - margin <= b.Max(p => p.y) && b.Min(p => p.y) <= a.Max(p => p.y) + margin
                && a.Min(p => p.z) - margin <= b.Max(p => p.z) && b.Min(p => p.z) <= a.Max(p => p.z) + margin;
        }

        private static bool TrianglesCollide(Vec3[] a, Vec3[] b, double margin)
        {
            for (int i = 0; i < 3; i++)
            {
                if (SegmentCrossesTriangle(a[i], a[(i + 1) % 3], b) || SegmentCrossesTriangle(b[i], b[(i + 1) % 3], a))
                    return true;
                if (margin > 0 && ((a[i] - ClosestPointOnTriangle(a[i], b)).GetLength() <= margin || (b[i] - ClosestPointOnTriangle(b[i], a)).GetLength() <= margin))
                    return true;
                for (int j = 0; margin > 0 && j < 3; j++)
                {
                    if (SegmentDistance(a[i], a[(i + 1) % 3], b[j], b[(j + 1) % 3], out _, out _) <= margin)
                        return true;
                }
            }
            return false;
        }

        /// <summary>The distance between the segments p1-q1 and p2-q2 and their nearest points (clamped to the segments).</summary>
        internal static double SegmentDistance(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2, out Vec3 on1, out Vec3 on2)
        {
            Vec3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r), s, t;
            if (a <= 1e-12 && e <= 1e-12)
                s = t = 0;
            else if (a <= 1e-12)
            {
                s = 0;
                t = Clamp(f / e);
            }
            else
            {
                double c = Dot(d1, r);
                if (e <= 1e-12)
                {
                    t = 0;
                    s = Clamp(-c / a);
                }
                else
                {
                    double b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12 ? Clamp((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0)
                    {
                        t = 0;
                        s = Clamp(-c / a);
                    }
                    else if (t > 1)
                    {
                        t = 1;
                        s = Clamp((b - c) / a);
                    }
                }
            }
            on1 = p1 + d1 * s;
            on2 = p2 + d2 * t;
            return (on1 - on2).GetLength();
        }

        private static double Clamp(double x) => Math.Max(0, Math.Min(1, x));

        private static double Dot(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>Whether the segment p-q meets the triangle.</summary>
        private static bool SegmentCrossesTriangle(Vec3 p, Vec3 q, Vec3[] t) => SegmentCrossing(p, q, t) >= 0;

        /// <summary>Where (0..1 from p to q) the segment p-q meets the triangle (Moeller-Trumbore); -1 when it does not.</summary>
        private static double SegmentCrossing(Vec3 p, Vec3 q, Vec3[] t)
        {
            const double eps = 1e-12;
            Vec3 dir = q - p, e1 = t[1] - t[0], e2 = t[2] - t[0];
            Vec3 h = dir.Cross(e2);
            double det = Dot(e1, h);
            if (Math.Abs(det) < eps)
                return -1;
            Vec3 s = p - t[0];
            double u = Dot(s, h) / det;
            if (u < 0 || u > 1)
                return -1;
            Vec3 qv = s.Cross(e1);
            double v = Dot(dir, qv) / det;
            if (v < 0 || u + v > 1)
                return -1;
            double r = Dot(e2, qv) / det;
            return r >= 0 && r <= 1 ? r : -1;
        }

        /// <summary>
        /// The points halfway between where an edge of the first triangles enters and leaves the
        /// second's: where the surfaces cross with no corner inside the other, these lie inside.
        /// </summary>
        internal static IEnumerable<Vec3> CrossingMidpoints(List<Vec3[]> a, List<Vec3[]> b)
        {
            foreach (Vec3[] t in a)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vec3 p = t[i], q = t[(i + 1) % 3];
                    List<double> at = b.Select(tb => SegmentCrossing(p, q, tb)).Where(r => r >= 0).OrderBy(r => r).ToList();
                    for (int k = 1; k < at.Count; k++)
                        yield return p + (q - p) * ((at[k - 1] + at[k]) / 2);
                }
            }
        }

        /// <summary>The point of the triangle nearest to p (by the triangle's corner and edge regions).</summary>
        internal static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3[] t)
        {
            Vec3 a = t[0], b = t[1], c = t[2];
            Vec3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0)
                return a;
            Vec3 bp = p - b;
            double d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3)
                return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));
            Vec3 cp = p - c;
            double d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6)
                return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
