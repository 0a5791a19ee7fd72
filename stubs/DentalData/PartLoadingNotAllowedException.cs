// Stand-in for the CAD host's DentalData.PartLoadingNotAllowedException (a library part may not be loaded: its library
// is not the one installed); not the host's code.
using System;

namespace DentalData
{
    public class PartLoadingNotAllowedException : Exception
    {
        public PartLoadingNotAllowedException(string message)
            : base(message)
        {
        }
    }
}
