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

        /// <summary>How a notification with a key already shown is handled.</summary>
        public enum ConsolidationMode
        {
            Consolidate,
            MinimizeToMostRecent,
            DisregardIfPresent,
            ReplaceExisting,
            KeepOldest,
            UpdateBeforeWizardIsClosed,
        }

        /// <summary>The keys of the notifications shown (printed), in order; one with a key already shown is printed again
        /// only for the modes that replace it (ReplaceExisting, MinimizeToMostRecent, UpdateBeforeWizardIsClosed).</summary>
        public static System.Collections.Generic.List<string> ShownKeys { get; } = new System.Collections.Generic.List<string>();

        public static void ShowOrConsolidate(string message, string caption, MessageBoxImage image, string key, ConsolidationMode mode, Action onClick = null)
        {
            bool shown = key != null && ShownKeys.Contains(key);
            if (shown && (mode == ConsolidationMode.Consolidate || mode == ConsolidationMode.DisregardIfPresent || mode == ConsolidationMode.KeepOldest))
                return;
            if (key != null && !shown)
                ShownKeys.Add(key);
            Console.WriteLine(caption + ": " + message);
        }
    }
}
