using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>The native editor of a pillar window's offset: the offset and the range it may take (the range only once one was set).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TranslationPillarWindowEditObject
    {
        public float Offset;

        public float MinOffset;

        public float MaxOffset;

        public bool HasRange;
    }
}
