/*
 * Wraps raw native pointers in disposable holders. OwnedNativeObject takes a pointer when it is
 * built and frees it with NativeMemory.Free on Dispose. NativeObjectHolder starts with a null
 * pointer. Each class hands out its pointer through its member-selection accessor, and
 * NativeObjectHolder also has Get.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalBaseDotNet
{
	
	public class OwnedNativeObject : IDisposable
	{
		private unsafe DentalBase.adr.baq* m_ptr;

		private unsafe void ReleaseNativeObject()
		{
			NativeMemory.Free(this.m_ptr);
			// Clearing the field means a second Dispose passes null to NativeMemory.Free, which
			// then does nothing.
			this.m_ptr = null;
		}

		protected virtual void Dispose(bool disposing)
		{
			this.ReleaseNativeObject();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			// Keeps this wrapper reachable until disposal has finished with the pointer.
			GC.KeepAlive(this);
		}

		public unsafe OwnedNativeObject(DentalBase.adr.baq* ptr)
		{
			this.m_ptr = ptr;
		}

		[SpecialName]
		public unsafe DentalBase.adr.baq* op_MemberSelection()
		{
			return this.m_ptr;
		}
	}
}
namespace DentalBaseDotNet
{
	
	public partial class NativeObjectHolder : IDisposable
	{
		private unsafe DentalBase.bar* m_ptr;

		[SpecialName]
		public unsafe DentalBase.bar* op_MemberSelection()
		{
			return this.m_ptr;
		}

		protected virtual void Dispose(bool disposing)
		{
			this.ReleaseNativeObject();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public unsafe NativeObjectHolder()
		{
			this.m_ptr = null;
		}

		public unsafe DentalBase.bar* Get()
		{
			return this.m_ptr;
		}
	}
}
