// Stand-in for the CAD host's DentalConfig.SolverenMessageBox; not the host's code.
// Shows nothing: prints the text. The one-argument form only informs (no caller reads an
// answer), so it returns nothing and needs no WPF type: it also runs under Mono.
using System;

namespace DentalConfig
{
    public static class SolverenMessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}
