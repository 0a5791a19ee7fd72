// Stand-in for the CAD host's DentalConfig.SolverenMessageBox; not the host's code.
// Shows nothing: prints the text. The one-argument form only informs (no caller reads an
// answer), so it returns nothing and needs no WPF type: it also runs under Mono.
using System;
using System.Windows;

namespace DentalConfig
{
    public static class SolverenMessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }

        /// <summary>
        /// Prints the question and returns the default answer of its buttons (Yes for a yes/no
        /// question, else OK). Its result type is WPF's, so it is built, not run, under Mono.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine(caption + ": " + messageBoxText);
            return button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
        }

        /// <summary>The question with an icon: printed, answered as the three-argument form answers.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(messageBoxText, caption, button);
        }
    }
}
