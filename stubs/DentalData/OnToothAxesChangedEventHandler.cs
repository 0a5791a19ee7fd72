// Stand-in for the CAD host's handler of a change of a tooth's axes (DentalData.OnToothAxesChangedEventHandler); not the host's code.
namespace DentalData
{
    public delegate void OnToothAxesChangedEventHandler(Tooth tooth);
}
