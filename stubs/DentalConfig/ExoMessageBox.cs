// Stand-in for the CAD host's DentalConfig.ExoMessageBox; not the host's code.
// Shows nothing: prints the text and returns the default answer of its buttons. Its types are
// WPF's, so it is built, not run, under Mono.
using System;
using System.Windows;

namespace DentalConfig
{
    public static class ExoMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine(caption + ": " + messageBoxText);
            return button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
        }

        /// <summary>A message with its OK button; its callers read no answer, so none is returned (and it runs under Mono).</summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}
