/*
 * Holds a native xu pointer in a disposable handle, either empty or owning a given pointer, and
 * releases it through aqwc from Dispose or the finalizer.
 */
using System;

namespace DentalBaseDotNet
{
	public partial class NativeJawCurveHandle : IDisposable
	{
		public unsafe NativeJawCurveHandle(DentalBase.xt.xu* ptr)
		{
			this.m_ptr = ptr;
		}

		public unsafe DentalBase.xt.xu* op_MemberSelection()
		{
			return this.m_ptr;
		}

		/// <summary>
		/// This form leaves the pointer null until it is assigned.
		/// </summary>
		public unsafe NativeJawCurveHandle()
		{
			this.m_ptr = (DentalBase.xt.xu*)0;
		}

		~NativeJawCurveHandle()
		{
			this.Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.aqwc();
				return;
			}
			this.aqwc();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		private unsafe DentalBase.xt.xu* m_ptr;
	}
}
