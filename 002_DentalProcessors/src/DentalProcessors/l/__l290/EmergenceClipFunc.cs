/*
 * Reserves 256 bytes for a native C++ type; managed code sees no fields.
 */
namespace DentalProcessors.l.__l290;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=256)]
internal struct EmergenceClipFunc
{
}
