// Stand-in for the CAD host's wait cursor holder (DentalGUIHelper.HourGlassHolder); not the host's code.
// There is no cursor here: holding and releasing it change nothing.
using System;

namespace DentalGUIHelper
{
    public class HourGlassHolder : IDisposable
    {
        /// <summary>Turns the wait cursor off while it is held (for a dialog).</summary>
        public class TemporaryDisabledLock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>Gives the wait cursor back: there is none here.</summary>
        public void Dispose()
        {
        }
    }
}
