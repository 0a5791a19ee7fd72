/*
 * Wraps native pointers in disposable managed handles, so that the native object is released from
 * either Dispose or the finalizer. NativeMeshFactoryHandle takes the pointer given to its
 * constructor and frees it through Module1.delete. NativeMeshFactoryResultHandle starts with a
 * null pointer and releases through aqwh. Both hand out the raw pointer through
 * op_MemberSelection.
 */
using DentalData;
using System;

namespace DentalBaseDotNet
{
    public class NativeMeshFactoryHandle : IDisposable
    {
        /// <summary>
        /// From here on the handle owns ptr, and Dispose or the finalizer deletes it.
        /// </summary>
        public unsafe NativeMeshFactoryHandle(DentalBase.xt.apq* ptr)
        {
            this.m_ptr = ptr;
        }

        public unsafe DentalBase.xt.apq* op_MemberSelection()
        {
            return this.m_ptr;
        }

        ~NativeMeshFactoryHandle()
        {
            this.Dispose(false);
        }

        #region IDisposable Members

        private unsafe void DeleteNativeObject()
        {
            Module1.delete(this.m_ptr, 60UL);
            // Zeroing the field after the delete means that op_MemberSelection returns null from
            // then on instead of the freed address.
            this.m_ptr = (DentalBase.xt.apq*)0;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.DeleteNativeObject();
                return;
            }
            this.DeleteNativeObject();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize keeps the finalizer from running the release a second time after an
            // explicit Dispose. KeepAlive keeps the object reachable until Dispose has finished.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion IDisposable Members

        private unsafe DentalBase.xt.apq* m_ptr;
    }

    public partial class NativeMeshFactoryResultHandle : IDisposable
    {
        public unsafe NativeMeshFactoryResultHandle()
        {
            // The handle starts empty, so Get and op_MemberSelection return null until m_ptr is
            // assigned.
            this.m_ptr = (DentalBase.aqh*)0;
        }

        public unsafe DentalBase.aqh* op_MemberSelection()
        {
            return this.m_ptr;
        }

        ~NativeMeshFactoryResultHandle()
        {
            this.Dispose(false);
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.aqwh();
                return;
            }
            this.aqwh();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion IDisposable Members

        /// <summary>
        /// Returns the same pointer as op_MemberSelection.
        /// </summary>
        public unsafe DentalBase.aqh* Get()
        {
            return this.m_ptr;
        }

        private unsafe DentalBase.aqh* m_ptr;
    }
}
