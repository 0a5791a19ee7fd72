// Stand-in for the CAD host's DentalData.SurgicalGuideData.SleeveWindowData (the window cut beside a
// tooth's sleeve); not the host's code. The built sources read none of its fields.
namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class SleeveWindowData
        {
        }
    }
}
