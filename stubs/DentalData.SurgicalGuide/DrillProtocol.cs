// Stand-in for the CAD host's DentalData.SurgicalGuide.DrillProtocol (the drill sequence of a kit for an implant); not the host's code.
namespace DentalData.SurgicalGuide
{
    public class DrillProtocol
    {
    }
}
