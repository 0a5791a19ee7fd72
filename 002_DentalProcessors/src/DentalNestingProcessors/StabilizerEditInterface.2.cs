/*
 * Wraps a Stabilizer behind IStabilizerEditInterface, with a static factory for creating it. It
 * reports itself active only while it is shown in a viewer. Disposal goes through private release
 * helpers before the base Dispose runs.
 */
using System;
using DentalNesting;

namespace DentalNestingProcessors
{
    [Serializable]
    public class StabilizerEditInterface : IStabilizerEditInterface
    {
        #region Static

        #region Public

        /// <summary>
        /// Returns the instance typed as the interface, so callers depend only on
        /// IStabilizerEditInterface.
        /// </summary>
        public static IStabilizerEditInterface Create(Stabilizer stab)
        {
            return new StabilizerEditInterface(stab);

        }

        #endregion

        #endregion

        #region Constructors

        public StabilizerEditInterface(Stabilizer stab)
            : base(stab)
        {
        }

        #endregion

        #region Public
        public void StoreDataToStabilizer()
        {

        }

        public bool RestoreDataFromStabilizer()
        {
            return false;
        }
        #endregion

        #region Private

        /// <summary>
        /// The managed step also runs the unmanaged step, so the disposing path covers both kinds
        /// of resources.
        /// </summary>
        private void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
        }

        #endregion

        #region Properties

        public override bool IsActive
        {
            get 
            {
                // Both conditions must hold. Setting true before the editor is added to a viewer
                // still reads false until IsAddedToViewer becomes true.
                return IsAddedToViewer && m_IsActive; 
            }
            set { m_IsActive = value; }
        }

        private bool m_IsActive;

        #endregion
        #region IDisposable
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    //Cleanup the component(s).
                    ReleaseManagedResources();
                }
                else
                {
                    ReleaseUnmanagedResources();
                }
            }
            finally
            {
                // This runs in finally, so base cleanup happens even if a release helper throws.
                base.Dispose(disposing);
            }
        }
        #endregion IDisposable


    }
}
