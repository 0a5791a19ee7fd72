/*
 * Reserves 24 bytes for a native C++ type, with no fields visible in managed code.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=24)]
internal struct VirtualWaxupBaseBottomVisualizeHelper
{
}
