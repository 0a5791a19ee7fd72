// Stand-in for the CAD host's notification popup (DentalGUIHelper.ExoNotification); not the host's code.
// Shows nothing: prints the notification.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    public static class ExoNotification
    {
        public static void Show(string message, string title, bool skipDispatcherInvoke)
        {
            Console.WriteLine(title + " " + message);
        }

        public static void Show(string message, string caption, MessageBoxImage image, bool keepOpen)
        {
            Console.WriteLine(caption + ": " + message);
        }
    }
}
