// Stand-in for the CAD host's DentalHelperLib.ToothProcessorException (a processor step that cannot
// go on; the message is a translation key); not the host's code.
using System;

namespace DentalHelperLib
{
    public class ToothProcessorException : Exception
    {
        public ToothProcessorException(string message)
            : base(message)
        {
        }
    }
}
