/*
 * Copies a managed string into unmanaged memory as null-terminated UTF-16 and writes the buffer
 * address into the caller's char pointer. Both disposal paths free the buffer with FreeHGlobal, so
 * the caller's pointer is invalid once the node is disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop {

    internal class wide_string_context_node : context_node_base, IDisposable {
        private IntPtr _ip;
        /// <summary>
        /// The caller owns the pointer slot. This node owns the buffer and must stay alive while
        /// native code reads it.
        /// </summary>
        public unsafe wide_string_context_node(char** _to_object, string _from_object) {
            IntPtr ptrToStringUni = Marshal.StringToHGlobalUni(_from_object);
            this._ip = ptrToStringUni;
            *_to_object = (char*)this._ip.ToPointer();
        }

        private void ReleaseString() {
            Marshal.FreeHGlobal(this._ip);
        }

        #region implementation of IDisposable

        /// <summary>
        /// Explicit disposal and finalization release the same buffer the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                this.ReleaseString();
                return;
            }
            this.ReleaseString();
        }
        #endregion

        #region Implementing IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
