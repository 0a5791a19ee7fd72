// Stand-in for the CAD host's DentalNesting.IStabilizerEditInterface (the nesting viewer's edit handle of a stabilizer); not the host's code.
// Keeps the stabilizer and the viewer state that the code reads back; draws nothing.
using System;

namespace DentalNesting
{
    [Serializable]
    public class IStabilizerEditInterface : IDisposable
    {
        public IStabilizerEditInterface(Stabilizer stab)
        {
            Stabilizer = stab;
        }

        public Stabilizer Stabilizer { get; }

        public bool IsAddedToViewer { get; set; }

        public virtual bool IsActive { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            IsAddedToViewer = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
