// Stand-in for the CAD host's DentalData.ImplantLibraryUtility (helpers around the implant library); not the host's code.
namespace DentalData
{
    public static class ImplantLibraryUtility
    {
    }
}
