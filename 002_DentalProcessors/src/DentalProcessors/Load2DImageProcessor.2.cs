/*
 * Sets up a processor that reports the preparation line as its only modified part and holds an
 * undo/redo control-information object. Disposal releases that object on both the explicit and the
 * finalizer path before passing control to the base class.
 */
using System.Runtime.InteropServices;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class Load2DImageProcessor : IProcessor
	{
		public Load2DImageProcessor()
		{
			this.JawMovementAllowed = false;
			this.ControlTypeName = "DentalProcessorControls.Load2DImageProcessorControl";
			this.TextureCoordIndex = 0;
		}

		private void CleanupManagedResources()
		{
			this.CleanupProcessor();
		}

		private void CleanupProcessor()
		{
			DentalHelperLib.UndoRedoControlInformation undoRedoControlInformation = this.m_UndoRedoControlInformation;
			if (undoRedoControlInformation != null)
			{
				undoRedoControlInformation.Dispose();
				this.m_UndoRedoControlInformation = null;
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.PreparationLine
			});
		}

		/// <summary>
		/// On either path the undo/redo object is released first, and base.Dispose runs in a
		/// finally block so it still runs if cleanup throws. The return inside the first try keeps
		/// the second block from running after a true call.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.CleanupManagedResources();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				this.CleanupProcessor();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		public int TextureCoordIndex;

		public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;
	}
}
