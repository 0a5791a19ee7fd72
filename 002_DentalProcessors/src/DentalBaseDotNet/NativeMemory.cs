using System;
using System.Runtime.InteropServices;

namespace DentalBaseDotNet
{
	/// <summary>
	/// The part of .NET 6's NativeMemory that this code calls, for net48: native objects are
	/// allocated with Marshal.AllocHGlobal, so Free hands them back there. Free(null) does nothing.
	/// </summary>
	internal static unsafe class NativeMemory
	{
		public static void Free(void* ptr)
		{
			if (ptr != null)
			{
				Marshal.FreeHGlobal((IntPtr)ptr);
			}
		}

		/// <summary>Allocates the bytes (Marshal.AllocHGlobal) and sets them to zero.</summary>
		public static void* AllocZeroed(nuint byteCount)
		{
			IntPtr p = Marshal.AllocHGlobal((IntPtr)(long)byteCount);
			byte* b = (byte*)p;
			for (ulong i = 0; i < byteCount; i++)
				b[i] = 0;
			return (void*)p;
		}
	}
}
