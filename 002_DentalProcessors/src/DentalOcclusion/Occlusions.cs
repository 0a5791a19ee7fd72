namespace DentalOcclusion;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DentalBaseDotNet;

/// <summary>
/// Where a restoration meets its antagonist: each corner of the restoration measured against the
/// antagonist's triangles (in world coordinates). CLSCompliant(false) keeps it from CLS-only consumers.
/// </summary>
[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 200)]
[CLSCompliant(false)]
public struct Occlusions
{
    internal CVertexExtended[] Vertices;

    /// <summary>
    /// Measures each corner against the antagonist triangles (corners given counter-clockwise seen
    /// from outside): the nearest point, the signed distance (the side taken from the nearest
    /// triangle facing the corner most) and the outward direction there: from the nearest point
    /// to the corner when it lies outside, else the triangle's normal.
    /// </summary>
    internal static Occlusions Measure(Vec3[] corners, List<Vec3[]> antagonist)
    {
        var vertices = new CVertexExtended[corners.Length];
        for (int i = 0; i < corners.Length; i++)
        {
            var v = new CVertexExtended { Index = i, Position = corners[i], Distance = double.PositiveInfinity };
            double best = double.MaxValue, bestFacing = 0;
            foreach (Vec3[] t in antagonist)
            {
                Vec3 q = DentalProcessors.CollisionDetectionService.ClosestPointOnTriangle(corners[i], t);
                Vec3 d = corners[i] - q;
                double length = d.GetLength();
                Vec3 n = (t[1] - t[0]).Cross(t[2] - t[0]).GetNormalized();
                double facing = d.x * n.x + d.y * n.y + d.z * n.z;
                // Triangles that share the nearest point (an edge or a corner) are told apart by how
                // much they face the corner.
                if (length > best + 1e-9 || (length > best - 1e-9 && Math.Abs(facing) <= Math.Abs(bestFacing)))
                    continue;
                best = length;
                bestFacing = facing;
                v.OnAntagonist = q;
                v.AntagonistNormal = facing > 0 && length > 1e-12 ? d / length : n;
                v.Distance = facing < 0 ? -length : length;
            }
            vertices[i] = v;
        }
        return new Occlusions { Vertices = vertices };
    }
}
