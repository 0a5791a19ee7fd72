using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Windows;
using System.Windows.Forms;

namespace DentalProcessors
{
    /// <summary>
    /// This class loads an x-ray image as a laser image to a model.
    /// </summary>
    public class Load2DImageProcessor : IProcessor
    {
        public int TextureCoordIndex;

        public Load2DImageProcessor()
            : base()
        {
            JawMovementAllowed = false;
            ControlTypeName = "DentalProcessorControls.Load2DImageProcessorControl";
            TextureCoordIndex = 0;
        }

        /// <summary>
        /// Returns all tooth-parts that will be modified after applying this processor.
        /// </summary>
        /// <returns>All tooth-parts that will be modified after applying this processor.</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.VestibularFacet);
        }

        #region Cleanup

        public UndoRedoControlInformation m_UndoRedoControlInformation = null;
        protected override void Dispose(bool disposing)
        {
            // Both branches release the undo/redo information; the finally makes the base cleanup
            // run even when that release throws.
            try
            {
                if (disposing)
                    DisposeManagedData();
                else
                    DisposeUnmanagedData();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// free the undo/redo information
        /// </summary>
        void DisposeUnmanagedData()
        {
            // The value is reset to null after disposal, so a second call finds nothing and does
            // nothing.
            if (m_UndoRedoControlInformation != null)
            {
                ((IDisposable)m_UndoRedoControlInformation).Dispose();
                m_UndoRedoControlInformation = null;
            }
        }

        /// <summary>
        /// free managed data
        /// </summary>
        void DisposeManagedData()
        {
            // Managed disposal does the same work as the finalizer path.
            DisposeUnmanagedData();
        }

        #endregion
    }

}
