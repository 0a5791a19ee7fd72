using System;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// Which corners of a restoration face which neighbour, in unmanaged memory: Labels[i] is
    /// Mesial for a corner that faces the mesial neighbour, Distal for the distal one, 0 for neither.
    /// </summary>
    internal unsafe struct NeighborToothSegmentation
    {
        public const byte Mesial = 1;
        public const byte Distal = 2;

        public int VertexCount;
        public byte* Labels;

        /// <summary>A segmentation of vertexCount corners, all labelled 0; release it with Free.</summary>
        public static NeighborToothSegmentation* Create(int vertexCount)
        {
            var s = (NeighborToothSegmentation*)Marshal.AllocHGlobal(sizeof(NeighborToothSegmentation));
            s->VertexCount = vertexCount;
            s->Labels = (byte*)Marshal.AllocHGlobal(Math.Max(1, vertexCount));
            for (int i = 0; i < vertexCount; i++)
                s->Labels[i] = 0;
            return s;
        }

        public static void Free(NeighborToothSegmentation* s)
        {
            if (s == null)
                return;
            Marshal.FreeHGlobal((IntPtr)s->Labels);
            Marshal.FreeHGlobal((IntPtr)s);
        }
    }
}
