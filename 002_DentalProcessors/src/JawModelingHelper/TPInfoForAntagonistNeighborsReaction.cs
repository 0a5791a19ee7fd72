/*
 * Pairs one tooth part with an optional list of the same wrapper built for its antagonist tooth
 * parts, plus a native point-search pointer. Explicit disposal and finalization both end in
 * ReleaseResources, and Dispose also suppresses the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JawModelingHelper
{
    public partial class TPInfoForAntagonistNeighborsReaction : IDisposable
    {
        DentalData.ToothPart m_forTP = null;
        private List<TPInfoForAntagonistNeighborsReaction> m_antagonistToothPartsInfo;
        /// <summary>
        /// Starts null, so callers of TPPointSearch must check it before dereferencing.
        /// </summary>
        private unsafe DentalBase.PointSearch* m_TPPointSearch;

        public unsafe TPInfoForAntagonistNeighborsReaction(DentalData.ToothPart forTP)
        {
            m_forTP = forTP;
            // Left null rather than empty, so readers of AntagonistToothPartsInfo must handle
            // null.
            m_antagonistToothPartsInfo = null;
            m_TPPointSearch = null;
        }

        /// <summary>
        /// Runs only if Dispose() was never called, because Dispose suppresses finalization.
        /// </summary>
        ~TPInfoForAntagonistNeighborsReaction()
        {
            Dispose(false);
        }

        private void DisposeManaged()
        {
            ReleaseResources();
        }

        private void ReleaseResources()
        {
            aups();
        }

        public DentalData.ToothPart ForToothPart
        {
            get
            {
                return m_forTP;
            }
        }

        public List<TPInfoForAntagonistNeighborsReaction> AntagonistToothPartsInfo
        {
            get
            {
                return m_antagonistToothPartsInfo;
            }
            set
            {
                m_antagonistToothPartsInfo = value;
            }
        }

        public unsafe DentalBase.PointSearch* TPPointSearch()
        {
            return m_TPPointSearch;
        }
        #region IDisposable Members

        /// <summary>
        /// Both branches end in ReleaseResources, so release works the same either way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object reachable until disposal finishes, so the finalizer cannot start
            // while Dispose(true) is still running.
            GC.KeepAlive(this);
        }

        #endregion
    }
}
