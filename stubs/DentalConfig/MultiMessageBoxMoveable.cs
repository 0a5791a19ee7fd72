// Stand-in for the CAD host's DentalConfig.MultiMessageBoxMoveable (a message box with several
// choices); not the host's code. Shows nothing: prints the text and the choices and returns the
// default answer, the first choice (0). Its icon type is WPF's, so it is built, not run, under Mono.
using System;
using System.Collections.Generic;
using System.Windows;

namespace DentalConfig
{
    public static class MultiMessageBoxMoveable
    {
        public static int Show(string caption, string content, List<MultiMessageBoxItemData> items, MessageBoxImage image)
        {
            Console.WriteLine(caption + ": " + content);
            for (int i = 0; i < items.Count; i++)
                Console.WriteLine($"  [{i}] {items[i].Title}: {items[i].Description}");
            return 0;
        }

        /// <summary>As Show, the box owned by the window (no window is shown here).</summary>
        public static int Show(string caption, string content, Window owner, List<MultiMessageBoxItemData> items, MessageBoxImage image)
        {
            return Show(caption, content, items, image);
        }
    }
}
