// Stand-in for the CAD host's DentalHelperLib.ImplantJawRidgeSplineCurveController (the edit handle of the jaw ridge
// curve in the planning views); not the host's code. Nothing is shown; it only knows whether it was disposed.
using System;

namespace DentalHelperLib
{
    public class ImplantJawRidgeSplineCurveController : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
