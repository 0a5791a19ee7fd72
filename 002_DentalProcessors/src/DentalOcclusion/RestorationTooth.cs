namespace DentalOcclusion;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The occlusal side of one restoration: its cusps against the antagonist, nearest first.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 176)]
internal struct RestorationTooth
{
    public List<RestorationToothCusp> Cusps;

    /// <summary>
    /// The cusps of the measured restoration: the corners facing an antagonist whose distance is
    /// not larger than that of any corner they share a triangle with, numbered by distance.
    /// </summary>
    public static RestorationTooth FindCusps(Occlusions occlusions, int[] triangles)
    {
        CVertexExtended[] vertices = occlusions.Vertices;
        var isCusp = vertices.Select(v => !double.IsInfinity(v.Distance)).ToArray();
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            for (int a = 0; a < 3; a++)
            {
                for (int b = 0; b < 3; b++)
                {
                    int va = triangles[i + a], vb = triangles[i + b];
                    if (vertices[vb].Distance < vertices[va].Distance)
                        isCusp[va] = false;
                }
            }
        }
        var cusps = vertices.Where(v => isCusp[v.Index]).OrderBy(v => v.Distance).Select((v, n) => new RestorationToothCusp { Number = n + 1, Tip = v });
        return new RestorationTooth { Cusps = cusps.ToList() };
    }
}
