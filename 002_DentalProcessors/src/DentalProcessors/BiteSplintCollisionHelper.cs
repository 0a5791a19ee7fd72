/*
 * Marks a 24-byte native C++ type whose fields managed code cannot see.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=24)]
internal struct BiteSplintCollisionHelper
{
}
