/*
 * Exception raised when an incisal needle does not converge, with the three usual constructors
 * passing message and inner exception to the base.
 */
using System;

namespace DentalProcessors
{
    public class IncisalNeedleDoesNotConvergeException : Exception
    {
        public IncisalNeedleDoesNotConvergeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public IncisalNeedleDoesNotConvergeException(string message)
            : base(message)
        {
        }

        public IncisalNeedleDoesNotConvergeException()
            : base()
        {
        }
    }
}
