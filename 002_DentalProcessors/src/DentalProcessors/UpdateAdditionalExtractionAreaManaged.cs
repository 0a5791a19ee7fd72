/*
 * Wraps a native UpdateAdditionalExtractionArea pointer together with a ToothPart exposed through
 * Part. Every release path goes through Finalise: ReleaseNative and both branches of
 * Dispose(bool), after which public Dispose suppresses finalization.
 */
using DentalData;
using System;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
	public partial class UpdateAdditionalExtractionAreaManaged : IDisposable
	{
		private unsafe UpdateAdditionalExtractionArea* _native;

		private ToothPart _part;

		private void ReleaseNative()
		{
			Finalise();
		}

		private void DestroyNative()
		{
			ReleaseNative();
		}

		public ToothPart Part
		{
			get { return _part; }
			set { _part = value; }
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Finalise();
				return;
			}
			Finalise();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
