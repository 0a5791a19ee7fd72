namespace DentalConstruction.ProvisionalCrown;

using System.Runtime.InteropServices;

/// <summary>
/// The native adjuster of a crown's border while the user edits it; only a pointer to it is kept
/// and freed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct CrownBorderLiveAdjuster
{
    private long _data;
}
