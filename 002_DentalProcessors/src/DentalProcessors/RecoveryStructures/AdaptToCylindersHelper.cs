/*
 * Owns a list of ToothPart objects and disposes each non-null entry on cleanup or disposal, then
 * drops the list.
 */
using System;
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors.RecoveryStructures
{
    internal class AdaptToCylindersHelper : IDisposable
    {
        public List<ToothPart> fakeNeighbours;

        public void Cleanup()
        {
            // Returns early once the list has been cleared, so repeated Cleanup or Dispose calls
            // do nothing.
            if (fakeNeighbours == null)
            {
                return;
            }
            foreach (ToothPart current in fakeNeighbours)
            {
                if (current != null)
                {
                    ((IDisposable) current).Dispose();
                }
            }
            // Clearing the reference stops a second pass from disposing the same parts again.
            fakeNeighbours = (List<ToothPart>) null;
        }

        private void Destroy()
        {
            this.Cleanup();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only a true argument releases the parts; false leaves them untouched.
            if (disposing)
            {
                this.Cleanup();
            }
        }
    }
}
