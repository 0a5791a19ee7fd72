/*
 * Mirrors a native C++ node as an opaque fixed-size value, with a static SetParent that forwards
 * to NativeModule; the nested structs are likewise opaque blocks sized 24 or 16 bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalBase
{
    /// <summary>
    /// Size pins the struct at 40 bytes though only one 8-byte field is declared, so sizeof(Node)
    /// and Node* arithmetic use 40.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public struct Node
    {
        private long _data;

        [SpecialName]
        public static unsafe void SetParent(Node* pNode, Node* pParent)
        {
            // A null node makes the call a silent no-op; pParent is passed through unchecked, even
            // when null.
            if (pNode != null)
            {
                NativeModule.SetNodeParent(pNode, pParent);
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 24)]
        [CLSCompliant(false)]
        [NativeCppClass]
        public struct DynArrayPointerAndSizeSyncHolder
        {
            private long _data;
        }

        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [NativeCppClass]
        [CLSCompliant(false)]
        public struct Iterator
        {
            private long _data;
        }

        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [CLSCompliant(false)]
        [NativeCppClass]
        public struct NonSyncHolder
        {
            private long _data;
        }

        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [NativeCppClass]
        [CLSCompliant(false)]
        public struct SyncHolder
        {
            private long _data;
        }
    }
}
