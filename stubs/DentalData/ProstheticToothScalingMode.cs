// Stand-in for the CAD host's DentalData.ProstheticToothScalingMode (what a prosthetic tooth is scaled to); not the host's code.
namespace DentalData
{
    public enum ProstheticToothScalingMode
    {
        RelativToNaturalTooth = 0,
    }
}
