/*
 * A public 24-byte native C++ type with no fields visible from managed code.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=24)]
public struct NativeViewerFreeformDeformationHandler
{
}
