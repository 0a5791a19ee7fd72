/*
 * Owns a list of temporary neighbour parts and disposes them when the helper is disposed or
 * Cleanup is called.
 */
using System;
using System.Collections.Generic;

using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    class AdaptToCylindersHelper : IDisposable
    {
        public List<ToothPart> fakeNeighbours;

        /// <summary>
        /// Disposes every non-null part and then drops the list, so later calls find null and do
        /// nothing.
        /// </summary>
        public void Cleanup()
        {
            if (fakeNeighbours != null)
            {
                foreach(ToothPart tp in fakeNeighbours)
                {
                    if (tp != null)
                        tp.Dispose();
                }
                fakeNeighbours = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                Cleanup();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }

        #endregion
    }
}
