// Stand-in for the CAD host's DentalHelperLib.ToothProcessorException (the errors a processor
// collects while it works on the teeth); not the host's code.
using System;
using System.Collections.Generic;

namespace DentalHelperLib
{
    public class ToothProcessorException : Exception
    {
        public ToothProcessorException()
        {
        }

        public ToothProcessorException(string message)
            : base(message)
        {
        }

        /// <summary>Whether an error was added.</summary>
        public bool Error { get; private set; }

        /// <summary>The errors added, in order.</summary>
        public List<string> Reasons { get; } = new List<string>();

        public void AddError(string reason)
        {
            Reasons.Add(reason);
            Error = true;
        }
    }
}
