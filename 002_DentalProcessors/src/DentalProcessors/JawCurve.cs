/*
 * Nests a disposable JawCurve inside SolverenModelLibraryEditor. It owns a NativeJawCurveHandle
 * and disposes it on explicit disposal. JawCurve has no finalizer of its own, so an undisposed
 * handle is left to the handle's own finalizer.
 */
using System;

namespace DentalProcessors
{
    public class SolverenModelLibraryEditor
    {
        public class JawCurve : IDisposable
        {
            #region Members

            /// <summary>
            /// A native JawCurve
            /// </summary>
            readonly DentalBaseDotNet.NativeJawCurveHandle m_jawCurve;

            #endregion Members

            #region IDisposable Members

            /// <summary>
            /// Only the disposing path touches the handle. With disposing false, the method does
            /// nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    ((System.IDisposable)m_jawCurve).Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
                System.GC.KeepAlive(this);
            }
            

            #endregion IDisposable Members
        }
    }
}
