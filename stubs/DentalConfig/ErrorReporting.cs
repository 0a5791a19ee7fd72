// Stand-in for the CAD host's DentalConfig.ErrorReporting (reports an exception to the user and the log);
// not the host's code. It prints the report.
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
    }
}
