// Stand-in for the CAD host's DentalHelperLib.Ortho.DrawOptions (what an ortho model view draws); not the host's code.
namespace DentalHelperLib.Ortho
{
    public enum DrawOptions
    {
        ToothModel,
        ScanData,
    }
}
