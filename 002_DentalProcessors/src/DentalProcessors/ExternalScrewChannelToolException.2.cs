/*
 * An internal exception type that only passes its message to Exception.
 */
using System;

#nullable disable
namespace DentalProcessors
{
    class ExternalScrewChannelToolException : Exception
    {
        public ExternalScrewChannelToolException(string message) : base(message)
        {
        }
    }
}
