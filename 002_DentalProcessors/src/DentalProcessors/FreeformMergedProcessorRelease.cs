using System;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public partial class FreeformMergedProcessor
    {
        /// <summary>Frees the native restriction of the emergence profile freeforming, if one was made.</summary>
        private unsafe void ReleaseNativeResources()
        {
            if (_restrictFreeformEmergence != null)
                Marshal.FreeHGlobal((IntPtr)_restrictFreeformEmergence);
            _restrictFreeformEmergence = null;
        }
    }
}
