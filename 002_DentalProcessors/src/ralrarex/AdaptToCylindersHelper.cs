using System;
using System.Collections.Generic;
using DentalData;

namespace ralrarex
{
    internal class AdaptToCylindersHelper : IDisposable
    {
        public List<DentalData.ToothPart> fakeNeighbours;

        public void Cleanup()
        {
            if (fakeNeighbours is List<ToothPart> list)
            {
                foreach (var item in list)
                {
                    if (item is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                fakeNeighbours = null;
            }
        }

        #region IDisposable

        void HonestIDisposable()
        {
            Cleanup();
        }

        /// <summary>
        /// Only the disposing path releases the parts; with false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion IDisposable
    }
}
