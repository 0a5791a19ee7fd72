// Stand-in for the CAD host's native vector of floats (DentalBase.bevectorF1_t), which holds a
// segmentation model's weights; not the host's code. The values live in memory from Marshal.AllocHGlobal.
using System;
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct bevectorF1_t
    {
        public int Count;
        public float* Values;

        public static bevectorF1_t* Create(int count)
        {
            var vector = (bevectorF1_t*)Marshal.AllocHGlobal(sizeof(bevectorF1_t));
            vector->Count = count;
            vector->Values = (float*)Marshal.AllocHGlobal(Math.Max(1, count) * sizeof(float));
            return vector;
        }

        public static void Release(bevectorF1_t* vector)
        {
            if (vector == null)
                return;
            Marshal.FreeHGlobal((IntPtr)vector->Values);
            Marshal.FreeHGlobal((IntPtr)vector);
        }
    }
}
