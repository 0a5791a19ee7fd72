// Stand-in for the CAD host's DentalConfig.MultiMessageBox (a question with several answer buttons); not the host's
// code. It prints the question and its buttons and returns the default answer, the first button (0).
using System;
using System.Windows;

namespace DentalConfig
{
    public static class MultiMessageBox
    {
        public static int Show(string caption, string text, Window owner, string[] buttons)
        {
            Console.WriteLine(caption + ": " + text + " [" + string.Join(" | ", buttons) + "]");
            return 0;
        }

        /// <summary>The question without an owner window: prints it with its buttons and returns the first button (0).</summary>
        public static int Show(string text, string[] buttons)
        {
            Console.WriteLine(text + " [" + string.Join(" | ", buttons) + "]");
            return 0;
        }

        public static int Show(string caption, string text, Window owner, MessageBoxImage icon, string[] buttons)
        {
            return Show(caption, text, owner, buttons);
        }

        /// <summary>The question with described choices: prints it with the choices' titles and returns the first choice (0).</summary>
        public static int Show(string caption, string text, Window owner, System.Collections.Generic.List<MultiMessageBoxItemData> items)
        {
            return Show(caption, text, owner, items.ConvertAll(i => i.Title).ToArray());
        }

        /// <summary>The question with the choices: prints them and returns the first (0).</summary>
        public static int Show(string caption, string text, System.Collections.Generic.List<MultiMessageBoxItemData> choices)
        {
            return Show(caption, text, null, choices.ConvertAll(c => c.Title).ToArray());
        }
    }
}
