// Stand-in for the CAD host's DentalHelperLib.StopProcessorControlWithoutErrorException (ends a processor's
// control without reporting an error); not the host's code.
using System;

namespace DentalHelperLib
{
    public class StopProcessorControlWithoutErrorException : Exception
    {
    }
}
