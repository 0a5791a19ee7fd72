/*
 * Sixteen-byte native-layout value holding a long; Release passes a holder pointer, cast to
 * ReferenceBase*, to Module1.anhz.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DentalHelperCPP;

namespace DentalBase
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	[CLSCompliant(false)]
	public unsafe struct NativeReferenceHolder
	{
		private long m_Reference;

		public static void Release(NativeReferenceHolder* holder)
		{
			Module1.anhz((ReferenceBase*)holder);
		}
	}
}
