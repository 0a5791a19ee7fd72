// Stand-in for the CAD host's native nearest-point search over a mesh (DentalBase.PointSearch); not the host's code.
// Holds a copy of the mesh's vertices in unmanaged memory.
using System;
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PointSearch
    {
        public IMesh* Points;

        /// <summary>A search over a copy of the mesh's vertices; null for no mesh.</summary>
        public static PointSearch* Create(IMesh* mesh)
        {
            if (mesh == null)
                return null;
            PointSearch* search = (PointSearch*)Marshal.AllocHGlobal(sizeof(PointSearch));
            search->Points = IMesh.Copy(mesh);
            return search;
        }

        public static void Release(PointSearch* search)
        {
            if (search == null)
                return;
            IMesh.Release(search->Points);
            Marshal.FreeHGlobal((IntPtr)search);
        }
    }
}
