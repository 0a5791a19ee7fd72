// Stand-in for the CAD host's exception helpers (DentalConfig.Utils.ExceptionHelper); not the host's code.
using System;

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        /// <summary>Whether the exception (or, when asked, one of its inner exceptions) tells that the operation was cancelled.</summary>
        public static bool IsOperationCancelledExceptionOrSimilarCause(Exception ex, bool includeInnerExceptions)
        {
            for (Exception e = ex; e != null; e = includeInnerExceptions ? e.InnerException : null)
            {
                if (e is OperationCanceledException || e is DentalBaseDotNet.UserBreakException)
                    return true;
            }
            return false;
        }

        /// <summary>The exception's message followed by those of its inner exceptions, outermost first.</summary>
        public static string GetExceptionMessageIncludingInnerExceptions(Exception ex)
        {
            string message = "";
            for (Exception e = ex; e != null; e = e.InnerException)
                message += (message.Length > 0 ? " -> " : "") + e.Message;
            return message;
        }
    }
}
