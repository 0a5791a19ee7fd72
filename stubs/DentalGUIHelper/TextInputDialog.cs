// Stand-in for the CAD host's text input dialog (DentalGUIHelper.TextInputDialog); not the host's code.
// Shows nothing: prints the question and answers as its default button does (OK, text unchanged).
// Its owner type is WPF's, so it is built, not run, under Mono.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    public static class TextInputDialog
    {
        public static bool ShowDialog(Window owner, string title, string label, ref string text)
        {
            Console.WriteLine($"{title}: {label} {text}");
            return true;
        }
    }
}
