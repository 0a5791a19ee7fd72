/*
 * Helpers for passing strings to native code. marshal_context keeps a linked list of cleanup
 * objects and disposes each disposable one, in insertion order, when it is disposed.
 * Non-disposable entries are passed over. The context node classes each own one native string
 * buffer and release it on disposal. native_string_context_node hands its sbyte pointer to
 * Module1.aumz on both disposal paths.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
    #region Context_node_base

    internal class context_node_base
    {
        public context_node_base()
        { }

        /// <summary>
        /// Shared static flag, true from start, that the shown code never reads.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    #endregion

    #region Marshal_context

    internal class marshal_context : IDisposable
    {
        #region Declaration 
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();
        #endregion

        public marshal_context()
        {}

        /// <summary>
        /// Walks the list from first to last added. Entries stay in the list after being disposed.
        /// </summary>
        private void ReleaseAll() {
            for (LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator(); enumerator.MoveNext();)
            {
                IDisposable disposable = enumerator.Current as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Cleanup runs only on explicit disposal. The finalizer path releases nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                this.ReleaseAll();
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region Context_node
    internal class native_string_context_node : context_node_base, IDisposable {
        private unsafe sbyte* _ptr;

        private unsafe void ReleasePointer() {
            Module1.aumz(this._ptr);
        }

        protected virtual unsafe void Dispose(bool disposing) {
            if (disposing) {
                Module1.aumz(this._ptr);
                return;
            }
            this.ReleasePointer();
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion
}
