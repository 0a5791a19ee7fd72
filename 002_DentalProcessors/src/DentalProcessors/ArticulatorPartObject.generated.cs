/*
 * A viewer object whose constructors switch off its serialization. If that setup throws, the base
 * object is disposed before the exception leaves the constructor. Disposal runs the class's own
 * cleanup hooks first and then always reaches the base class.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	[Serializable]
	public class ArticulatorPartObject : DentalBaseDotNet.ViewerObject
	{
		public void InitializeDefaults()
		{
			SerializationDisabled = true;
		}

		public ArticulatorPartObject(DentalData.Scene scene, string fileName) : 
			this(scene, fileName, false, false)
		{
			// For Nesting
		}

		public ArticulatorPartObject(DentalData.Scene scene, string fileName, bool addToViewer, bool centralize) : 
			base(scene, fileName, addToViewer, centralize)
		{
			// This flag stays false only when InitializeDefaults throws, so the finally block
			// disposes the base object in exactly that case.
			bool __dotNetFactoryFail = false;
			try
			{
				InitializeDefaults();
				__dotNetFactoryFail = true;
			}
			finally
			{
				if ((!__dotNetFactoryFail))
				{
					base.Dispose(true);
				}
			}
		}

		public ArticulatorPartObject(DentalData.Scene scene) : 
			base(scene)
		{
			bool __dotNetFactoryFail = false;
			try
			{
				InitializeDefaults();
				__dotNetFactoryFail = true;
			}
			finally
			{
				if ((! __dotNetFactoryFail))
				{
					base.Dispose(true);
				}
			}
		}

		private void DisposeManagedResources()
		{
			DisposeUnmanagedResources();
		}
		
		private void DisposeUnmanagedResources()
		{
		}
		
		/// <summary>
		/// With disposing true the managed hook runs, and it calls the unmanaged hook itself. In
		/// either branch the base Dispose still runs if a hook throws.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (disposing) {
			try	{
					DisposeManagedResources ();
				} finally {
					base.Dispose (true);
				}
			} else {
				try	{
					DisposeUnmanagedResources ();
				} finally {
					base.Dispose (false);
				}
			}
		}
	}
}
