/*
 * Exception type that carries only a caller-supplied message, with no inner exception.
 */
using System;

namespace DentalProcessors.ScrewChannels
{
    internal class ExternalScrewChannelToolException : Exception
    {
        public ExternalScrewChannelToolException(string message) : base(message) 
        {
        }
    }
}
