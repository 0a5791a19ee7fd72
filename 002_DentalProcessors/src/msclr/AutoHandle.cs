/*
 * Wraps one IDisposable and disposes it when the wrapper is disposed. A null handle makes disposal
 * a no-op, and finalization of the wrapper is suppressed.
 */
using System;

namespace msclr
{
	internal class AutoHandle : IDisposable
	{
		private IDisposable m_handle;

		public AutoHandle(IDisposable handle)
		{
			m_handle = handle;
		}

		private void Release()
		{
			IDisposable handle = m_handle;
			if (handle != null)
			{
				handle.Dispose();
			}
			GC.KeepAlive(this);
		}

		private bool valid()
		{
			return m_handle != null;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Release();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
