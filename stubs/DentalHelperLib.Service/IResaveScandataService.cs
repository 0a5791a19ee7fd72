// Stand-in for the CAD host's DentalHelperLib.Service.IResaveScandataService; not the host's code.
using DentalData;

namespace DentalHelperLib.Service
{
    /// <summary>Saves a scan part again once it went from unregistered to registered.</summary>
    public interface IResaveScandataService
    {
        bool ReSaveFileIfUnregisteredToRegistered(ToothPart part, bool informUser = true);
    }
}
