namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A cusp of a restoration: a corner that comes closer to the antagonist than its neighbouring
/// corners. Number 1 is the cusp nearest the antagonist, 2 the next, and so on.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 168)]
internal struct RestorationToothCusp
{
    public int Number;
    public CVertexExtended Tip;
}
