// Stand-in for the CAD host's event arguments of a tooth part change (DentalData.OnToothPartChangedEventArgs); not the host's code.
using System;

namespace DentalData
{
    public class OnToothPartChangedEventArgs : EventArgs
    {
    }
}
