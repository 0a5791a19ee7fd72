using System;
using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class UndercutVisualization
    {
        /// <summary>The mesh data name under which a part keeps its vertices' undercut depths.</summary>
        public const string UndercutDepthsMetaDataName = "UndercutVisualization_Depths";

        /// <summary>
        /// Finds the part's undercuts against the axis and colours them in the undercut texture
        /// channel, from no undercut up to maxUndercutDistance. A vertex is in an undercut when the
        /// part's surface hides it from the axis direction; its depth is the distance along the axis
        /// to that surface. The strength is the largest depth, the area that of the triangles whose
        /// three corners are in an undercut.
        /// </summary>
        public static unsafe UndercutResult VisualizeUndercutsForPart(ToothPart p, Vec3 axis, double maxUndercutDistance, bool createTextureWithAlphaChannel)
        {
            IMesh* mesh = p.GetMesh();
            if (mesh == null || axis.isNaN_Or_Infinity || axis.isZeroVector)
                return new UndercutResult();
            Vec3 direction = axis.GetNormalized();
            Vec3[] vertices = p.GetVerticesInWorld();
            double[] depths = new double[vertices.Length];
            double maxDepth = 0.0;
            for (int i = 0; i < vertices.Length; i++)
            {
                depths[i] = DepthBelowSurface(mesh, vertices, i, direction);
                maxDepth = Math.Max(maxDepth, depths[i]);
            }
            double area = 0.0;
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                int a = mesh->Triangles[3 * t], b = mesh->Triangles[3 * t + 1], c = mesh->Triangles[3 * t + 2];
                if (depths[a] > 0.0 && depths[b] > 0.0 && depths[c] > 0.0)
                    area += (vertices[b] - vertices[a]).Cross(vertices[c] - vertices[a]).Length / 2.0;
            }
            p.SetMeshData_DoubleArray(UndercutDepthsMetaDataName, depths);
            ColorUndercuts(p, depths, maxUndercutDistance, createTextureWithAlphaChannel);

            UndercutResult result = new UndercutResult(maxDepth, area);
            if (maxDepth > 0.0)
            {
                result.PartsWithUndercut.Add(p);
                result.MaxUnderCutPart = p;
            }
            return result;
        }

        /// <summary>Colours the part's undercuts (found by VisualizeUndercutsForPart) up to another distance.</summary>
        public static void UpdateUndercutDistance(ToothPart p, double distance, bool createTextureWithAlphaChannel)
        {
            double[] depths = p.GetMeshData_DoubleArray(UndercutDepthsMetaDataName);
            if (depths != null && depths.Length == p.VertexCount)
                ColorUndercuts(p, depths, distance, createTextureWithAlphaChannel);
        }

        /// <summary>
        /// The distance from vertex i along the direction to the nearest triangle of the mesh that does
        /// not have the vertex; 0 when the way is free.
        /// </summary>
        private static unsafe double DepthBelowSurface(IMesh* mesh, Vec3[] vertices, int i, Vec3 direction)
        {
            double nearest = double.PositiveInfinity;
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                int a = mesh->Triangles[3 * t], b = mesh->Triangles[3 * t + 1], c = mesh->Triangles[3 * t + 2];
                if (a == i || b == i || c == i)
                    continue;
                // Ray and triangle (Moeller-Trumbore).
                Vec3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
                Vec3 h = direction.Cross(e2);
                double det = e1.Dot(h);
                if (Math.Abs(det) < 1e-12)
                    continue;
                Vec3 s = vertices[i] - vertices[a];
                double u = s.Dot(h) / det;
                if (u < 0.0 || u > 1.0)
                    continue;
                Vec3 q = s.Cross(e1);
                double v = direction.Dot(q) / det;
                if (v < 0.0 || u + v > 1.0)
                    continue;
                double distance = e2.Dot(q) / det;
                if (distance > 1e-9)
                    nearest = Math.Min(nearest, distance);
            }
            return double.IsPositiveInfinity(nearest) ? 0.0 : nearest;
        }

        /// <summary>
        /// Puts each vertex's depth, as a share of the distance (at most 1), into its texture
        /// coordinate, and a colour bar from green (none) to red (the distance) into the undercut
        /// channel; with an alpha channel the colour of no undercut is transparent.
        /// </summary>
        private static void ColorUndercuts(ToothPart p, double[] depths, double distance, bool createTextureWithAlphaChannel)
        {
            for (int i = 0; i < depths.Length; i++)
            {
                double share = distance > 0.0 ? Math.Min(depths[i] / distance, 1.0) : (depths[i] > 0.0 ? 1.0 : 0.0);
                p.GetVertexAt(i).TextureCoord = new Vec3(share, 0.0, 0.0);
            }
            Color none = createTextureWithAlphaChannel ? Color.FromArgb(0, Color.Green) : Color.Green;
            ITexture texture = ITexture.CreateDiscreteColorTexture1D(p.Scene, false, new[] { none, Color.Yellow, Color.Orange, Color.Red });
            p.SetTexture(TextureChannelForUndercutVisualization, true, texture);
        }
    }
}
