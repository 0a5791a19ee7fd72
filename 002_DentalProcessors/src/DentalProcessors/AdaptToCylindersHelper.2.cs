/*
 * Owns a list of tooth parts and disposes each non-null entry when Cleanup or Dispose runs, then
 * sets the list to null. Dispose(true) does this and suppresses finalization, while Dispose(false)
 * releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    internal class AdaptToCylindersHelper : IDisposable
    {
        public List<ToothPart> fakeNeighbours;

        #region Cleanup

        public void Cleanup()
        {
            List<ToothPart> localFakeNeighbours = fakeNeighbours;

            if (localFakeNeighbours != null)
            {
                foreach (ToothPart item in localFakeNeighbours)
                {
                    if (item != null)
                    {
                        item.Dispose();
                    }
                }
                // With the field null, a second Cleanup or Dispose skips the loop, so this helper
                // never disposes a part twice.
                fakeNeighbours = null;
            }
        }

        #endregion

        #region IDisposable

        private void CleanupOnDispose()
        {
            Cleanup();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean A_0)
        {
            if (A_0)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
