// Stand-in for the CAD host's kind of implant library entry (DentalData.ImplantLibraryType); not the host's code.
namespace DentalData
{
    public enum ImplantLibraryType
    {
        Implant,
        EndoCrownPost,
    }
}
