namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DentalBaseDotNet;

/// <summary>
/// A corner of a restoration with where it meets the antagonist: the nearest antagonist point, the
/// antagonist's outward normal there and the signed distance (negative inside the antagonist,
/// infinite when no antagonist surface is near).
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CVertexExtended
{
    public int Index;
    public Vec3 Position;
    public Vec3 OnAntagonist;
    public Vec3 AntagonistNormal;
    public double Distance;
}
