// Stand-in for the CAD host's DentalGUIHelper.ValueSliderChangedEventHandler; not the host's code.
using System.Windows;

namespace DentalGUIHelper
{
    public delegate void ValueSliderChangedEventHandler(object sender, RoutedPropertyChangedEventArgs<double?> e);
}
