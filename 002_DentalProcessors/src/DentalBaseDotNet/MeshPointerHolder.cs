/*
 * Holds a native IMesh pointer; Get returns it unchanged, and both Dispose and the finalizer call
 * ReleaseMesh, with Dispose also suppressing finalization.
 */
using System;
using System.Runtime;

using DentalBase;

namespace DentalBaseDotNet
{
	public partial class MeshPointerHolder : IDisposable
	{
		private unsafe IMesh* m_ptr;

		public unsafe MeshPointerHolder(IMesh* ptr)
		{
			this.m_ptr = ptr;
		}

		~MeshPointerHolder()
		{
			this.ReleaseMesh();
		}

		public unsafe IMesh* Get()
		{
			return this.m_ptr;
		}

		protected virtual void Dispose(bool disposing)
		{
			this.ReleaseMesh();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
