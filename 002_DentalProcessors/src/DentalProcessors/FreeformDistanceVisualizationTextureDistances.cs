using System;
using DentalBase;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// The distance colouring itself: each vertex of the first object of a pair gets, as its
    /// texture coordinate on the tool's channel, its distance to the second object, scaled from
    /// [min, max] into [0, 1] (signed: negative inside, behind the nearest triangle's face).
    /// </summary>
    public partial class FreeformDistanceVisualizationTexture
    {
        /// <summary>Gives every first object of the pairs this tool's texture.</summary>
        protected virtual void Init()
        {
            foreach (var item in m_parts)
            {
                ViewerObject firstObject = item.Item1;
                if (firstObject != null && firstObject.IsDisposedViewerObject == false)
                {
                    RemoveTexture(firstObject, false);
                    InitTexture(firstObject);
                }
            }
        }

        /// <summary>Takes this tool's texture off every first object of the pairs.</summary>
        protected virtual void Cleanup()
        {
            if (m_parts == null)
                return;
            foreach (var item in m_parts)
            {
                RemoveTexture(item.Item1, false);
            }
        }

        /// <summary>
        /// Recolours the object if it is the first of a pair: all its vertices, since the deformed
        /// ones may repeat or no longer be in the mesh.
        /// </summary>
        public virtual unsafe void Update(ViewerObject objectToUpdate, CVertex** pDeformedVertices, int nDeformedVertices)
        {
            if (m_EnableVisualization == false || objectToUpdate == null || objectToUpdate.IsDisposedViewerObject)
                return;
            foreach (var item in m_parts)
            {
                if (item.Item1 != objectToUpdate || item.Item2 == null)
                    continue;
                if (objectToUpdate.GetTexture(m_textureChannel) == null)
                    InitTexture(objectToUpdate);
                Vec3[] vertices = objectToUpdate.GetVerticesInWorld();
                Vec3[] target = item.Item2.GetVerticesInWorld();
                IMesh* targetMesh = item.Item2.GetMesh();
                double range = m_max - m_min;
                for (int i = 0; i < vertices.Length; i++)
                {
                    double distance = SignedDistanceToMesh(vertices[i], target, targetMesh);
                    if (!m_signedDistance)
                        distance = Math.Abs(distance);
                    double t = range > 0 ? (distance - m_min) / range : 0;
                    t = Math.Max(0, Math.Min(1, t));
                    objectToUpdate.GetVertexAt(i).TextureCoord = new Vec3(t, 0, 0);
                }
            }
        }

        /// <summary>
        /// Distance from the point to the nearest triangle of the mesh (vertices in world
        /// coordinates), negative behind that triangle's face; +infinity for an empty mesh.
        /// </summary>
        internal static unsafe double SignedDistanceToMesh(Vec3 p, Vec3[] vertices, IMesh* mesh)
        {
            double best = double.PositiveInfinity;
            double sign = 1;
            int triangles = mesh == null ? 0 : mesh->TriangleCount;
            for (int t = 0; t < triangles; t++)
            {
                Vec3 a = vertices[mesh->Triangles[3 * t]], b = vertices[mesh->Triangles[3 * t + 1]], c = vertices[mesh->Triangles[3 * t + 2]];
                Vec3 closest = ClosestPointOnTriangle(p, a, b, c);
                double d = p.distanceTo(closest);
                if (d < best)
                {
                    best = d;
                    Vec3 normal = (b - a).Cross(c - a);
                    sign = (p - closest).Dot(normal) < 0 ? -1 : 1;
                }
            }
            return sign * best;
        }

        /// <summary>The point of the triangle abc nearest to p (by the triangle's regions).</summary>
        private static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0)
                return a;
            Vec3 bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3)
                return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));
            Vec3 cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6)
                return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
