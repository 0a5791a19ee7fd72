using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native state of the single tooth placement: the placement step allocates it (408 bytes,
    /// zero-filled) and keeps it for the tooth it places; nothing reads its fields from managed code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 408)]
    public struct ToothPlacement
    {
    }
}
