/*
 * Callback that takes a file name string and returns a one-byte marshalled boolean.
 */
namespace DentalProcessors;

using System.Runtime;
using System.Runtime.InteropServices;

[return: MarshalAs(UnmanagedType.U1)]
public delegate bool SaveMainSceneToFileHandler(string fileNameOrNullForSelection);
