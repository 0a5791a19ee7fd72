/*
 * Exception type raised with a message for screw channel tool failures.
 */
using System;

namespace DentalProcessors
{
	internal class ExternalScrewChannelToolException : Exception
	{
		public ExternalScrewChannelToolException(string message) : base(message) {}
	}
}
