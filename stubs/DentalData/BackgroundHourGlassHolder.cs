// Stand-in for the CAD host's DentalData.BackgroundHourGlassHolder (the busy sign while work runs in
// the background); not the host's code. Nothing is shown here.
using System;

namespace DentalData
{
    public class BackgroundHourGlassHolder : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
