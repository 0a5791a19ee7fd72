// Stand-in for the CAD host's DentalGUIHelper.ExoNotification (a notification shown for a while);
// not the host's code. Shows nothing: prints the text. Its icon type is WPF's, so it is built, not
// run, under Mono.
using System;
using System.Windows;

namespace DentalGUIHelper
{
    public static class ExoNotification
    {
        public static void Show(string message, string caption, MessageBoxImage image, bool keepOpen)
        {
            Console.WriteLine(caption + ": " + message);
        }
    }
}
