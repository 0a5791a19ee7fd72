// Stand-in for the CAD host's DentalData.ToothPartChangedEventHandler (a tooth's parts changed); not the host's code.
namespace DentalData
{
    public delegate void ToothPartChangedEventHandler(object sender, ChangedEventArgs e);
}
