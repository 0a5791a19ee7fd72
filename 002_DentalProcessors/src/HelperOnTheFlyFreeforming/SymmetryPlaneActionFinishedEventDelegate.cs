/*
 * Callback raised when a symmetry plane action finishes; both bools cross to native code as one
 * byte each.
 */
using System.Runtime.InteropServices;

namespace HelperOnTheFlyFreeforming;

public delegate void SymmetryPlaneActionFinishedEventHandler([MarshalAs(UnmanagedType.U1)] bool synchIn, [MarshalAs(UnmanagedType.U1)] bool saveSymmetryPlaneMetaData);
