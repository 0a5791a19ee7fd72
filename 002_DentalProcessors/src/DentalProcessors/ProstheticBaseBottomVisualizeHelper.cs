/*
 * Marks a 24-byte native C++ type that managed code handles only as raw bytes.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=24)]
internal struct ProstheticBaseBottomVisualizeHelper
{
}
