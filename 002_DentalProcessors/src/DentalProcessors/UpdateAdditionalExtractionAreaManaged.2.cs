/*
 * Holds a pointer to a native UpdateAdditionalExtractionArea together with a managed ToothPart
 * that callers read and set through Part. Both public Dispose and the protected overload end in
 * ReleaseNative.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public partial class UpdateAdditionalExtractionAreaManaged : IDisposable
	{
		private unsafe UpdateAdditionalExtractionArea* _native;

		private ToothPart _part;

		private void DestroyNative()
		{
			ReleaseNative();
		}

		public ToothPart Part
		{
			get
			{
				return _part;
			}
			set
			{
				_part = value;
			}
		}

		/// <summary>
		/// Both branches call ReleaseNative, so the disposing flag does not change what happens.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseNative();
				return;
			}
			ReleaseNative();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}
