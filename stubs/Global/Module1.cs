// Stand-in for the CAD host's native module functions (the global Module1); not the host's code.
// Native objects live in memory from Marshal.AllocHGlobal, so deleting frees that memory.
using System;
using System.Runtime.InteropServices;

public static unsafe class Module1
{
    /// <summary>operator delete with the object's size.</summary>
    public static void delete(void* ptr, ulong size)
    {
        if (ptr != null)
            Marshal.FreeHGlobal((IntPtr)ptr);
    }

    /// <summary>Releases the object a reference holder points at and clears the holder.</summary>
    public static void anhz(DentalHelperCPP.ReferenceBase* holder)
    {
        if (holder == null || holder->Reference == null)
            return;
        Marshal.FreeHGlobal((IntPtr)holder->Reference);
        holder->Reference = null;
    }

    /// <summary>Frees a native string made by the string marshalling.</summary>
    public static void aumz(sbyte* str)
    {
        if (str != null)
            Marshal.FreeHGlobal((IntPtr)str);
    }

    /// <summary>
    /// Links a scene-graph node to its parent. The stand-in keeps the parent pointer in the node's
    /// second eight bytes (the node's native layout is not known here); a null node is ignored.
    /// </summary>
    public static void SetNodeParent(void* node, void* parent)
    {
        if (node != null)
            *(void**)((byte*)node + 8) = parent;
    }
}
