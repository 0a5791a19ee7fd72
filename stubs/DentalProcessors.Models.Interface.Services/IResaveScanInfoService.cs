// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IResaveScanInfoService; not the host's code.
using DentalData;

namespace DentalProcessors.Models.Interface.Services
{
    /// <summary>Writes the scan info file of the case again after a part was registered.</summary>
    public interface IResaveScanInfoService
    {
        bool ReSaveScanInfoFile(ToothPart lastSavedJawPartFromReSaveFileIfUnregisteredToRegistered);
    }
}
