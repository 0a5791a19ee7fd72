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

        /// <summary>Adds a line to the session's event log (the host sends it with a report).</summary>
        public static void AddSessionEvent(string text)
        {
            System.Diagnostics.Trace.WriteLine("Session event: " + text);
        }
    }
}
