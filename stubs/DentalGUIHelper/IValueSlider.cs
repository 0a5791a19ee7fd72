// Stand-in for the CAD host's DentalGUIHelper.IValueSlider (a slider of a step's control); not the host's code.
namespace DentalGUIHelper
{
    public interface IValueSlider
    {
        /// <summary>Sets the range, the value shown, and the step size; the last two arguments as the host's slider takes them.</summary>
        void ConfigureSlider(double max, double min, double? value, bool logarithmic, double? stepSize, string unit);

        bool IsEnabled { get; set; }

        /// <summary>The value shown; null when none.</summary>
        double? Value { get; set; }
    }
}
