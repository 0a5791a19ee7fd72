// Stand-in for the CAD host's entry of the implant library (DentalData.IImplantLibraryEntry); not the host's code.
namespace DentalData
{
    public interface IImplantLibraryEntry
    {

        /// <summary>The kind of entry (implant, endo crown post, ...).</summary>
        ImplantLibraryType LibraryType { get; }

        /// <summary>The entry's name as shown to the user.</summary>
        string DisplayInformation { get; }
    }
}
