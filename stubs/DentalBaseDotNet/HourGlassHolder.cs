// Stand-in for the CAD host's DentalBaseDotNet.HourGlassHolder (shows the busy cursor while it lives); not the host's code.
// No cursor is shown here.
using System;

namespace DentalBaseDotNet
{
    public class HourGlassHolder : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
