/*
 * An exception type that only passes its message to the base Exception.
 */
using System;

namespace DentalProcessors
{
    internal class ExternalScrewChannelToolException : Exception
    {
        public ExternalScrewChannelToolException (string message) 
        : base (message) { }
    }
}
