// Stand-in for the CAD host's messages to the user in windows (DentalConfig.Services.UI.UIWindowsMessagingService); not the host's code.
// Prints the message instead of showing it.
using System;

namespace DentalConfig.Services.UI
{
    public class UIWindowsMessagingService : IUIMessagingService
    {
        public void TraceAssert(string message)
        {
            Console.WriteLine("Assertion: " + message);
        }
    }
}
