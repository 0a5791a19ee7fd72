// Stand-in for the CAD host's DentalConfig.VisualTreeConfigurator; not the host's code.
// Walks an element and everything below it in the logical tree and translates the plain
// text shown as content (e.g. a button's "Apply") through ConfigBase.Translation.
using System.Windows;
using System.Windows.Controls;

namespace DentalConfig
{
    public static class VisualTreeConfigurator
    {
        public static void Walk(DependencyObject element)
        {
            if (element == null)
                return;

            ContentControl cc = element as ContentControl;
            if (cc != null && cc.Content is string)
                cc.Content = ConfigBase.Translation[(string)cc.Content];

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                DependencyObject d = child as DependencyObject;
                if (d != null)
                    Walk(d);
            }
        }
    }
}
