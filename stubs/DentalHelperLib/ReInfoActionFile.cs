// Stand-in for the CAD host's action-file helper (DentalHelperLib.ReInfoActionFile); not the host's code.
namespace DentalHelperLib
{
    public static class ReInfoActionFile
    {
    }
}
