// Stand-in for the CAD host's DentalConfig.Utils.ExceptionHelper; not the host's code.
using System;

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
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
