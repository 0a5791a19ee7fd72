// Stand-in for the CAD host's error reporting (DentalConfig.ErrorReporting); not the host's code.
// The host sends the report; here it is printed.
using System;

namespace DentalConfig
{
    public static class ErrorReporting
    {
        public static void HandleException(Exception exception)
        {
            HandleException(exception, false);
        }

        /// <summary>Prints the exception; silent ones are printed too, marked so.</summary>
        public static void HandleException(Exception exception, bool silent)
        {
            Console.Error.WriteLine((silent ? "Reported (silent): " : "Reported: ") + exception);
        }

        /// <summary>Notes an event of the session (what the host sends with a report); written to the trace.</summary>
        public static void AddSessionEvent(string text)
        {
            System.Diagnostics.Trace.WriteLine("Session event: " + text);
        }
    }
}
