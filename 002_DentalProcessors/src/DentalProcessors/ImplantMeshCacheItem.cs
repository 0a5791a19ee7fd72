/*
 * Reserves 56 bytes for a native C++ type; managed code sees only its size.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=56)]
internal struct ImplantMeshCacheItem
{
}
