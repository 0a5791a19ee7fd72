// Stand-in for the CAD host's notification popup (DentalGUIHelper.ExoNotification); not the host's code.
// Shows nothing: prints the notification.
using System;

namespace DentalGUIHelper
{
    public static class ExoNotification
    {
        public static void Show(string message, string title, bool skipDispatcherInvoke)
        {
            Console.WriteLine(title + " " + message);
        }
    }
}
