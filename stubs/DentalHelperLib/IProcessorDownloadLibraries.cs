// Stand-in for the CAD host's interface of a processor that may ask to download libraries it misses
// (DentalHelperLib.IProcessorDownloadLibraries); not the host's code.
namespace DentalHelperLib
{
    public interface IProcessorDownloadLibraries
    {
        /// <summary>The user asked to download the libraries now.</summary>
        bool DownloadNowRequested { get; set; }

        string DownloadURL { get; }

        /// <summary>The keyword of the libraries to download.</summary>
        string DownloadDescriptionKeyword { get; }
    }
}
