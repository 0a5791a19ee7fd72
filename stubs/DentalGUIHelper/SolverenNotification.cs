// Stand-in for the CAD host's notification popup (DentalGUIHelper.SolverenNotification); not the host's code.
// Shows nothing: prints the notification. Its icon type is WPF's, so it is built, not run, under Mono.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    public static class SolverenNotification
    {
        public static void Show(string message, string title, MessageBoxImage image, bool skipDispatcherInvoke = false)
        {
            Console.WriteLine(title + ": " + message);
        }

        /// <summary>Shows the notification, or adds it to the one shown under the same key: printed here.</summary>
        public static void ShowOrConsolidate(string message, string title, MessageBoxImage image, string consolidationKey)
        {
            Console.WriteLine(title + ": " + message);
        }

        /// <summary>Shows the notification (an important one stays until closed): printed here.</summary>
        public static void Show(string message, string title, bool important)
        {
            Console.WriteLine(title + ": " + message);
        }
    }
}
