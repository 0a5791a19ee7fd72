// Stand-in for the CAD host's DentalHelperLib.Service.ResaveScandataService; not the host's code.
// A part whose file name marks it as unregistered gets the registered name (the callers clear or
// keep IsUnregistered themselves); the host writes the file, the stand-in only renames the part's file name.
using System;
using DentalData;

namespace DentalHelperLib.Service
{
    public class ResaveScandataService : IResaveScandataService
    {
        public bool ReSaveFileIfUnregisteredToRegistered(ToothPart part, bool informUser = true)
        {
            if (part == null || !part.IsUnregisteredFilename(true))
                return false;
            int at = part.FileName.LastIndexOf(ToothPart.UnregisteredFileNameMark, StringComparison.OrdinalIgnoreCase);
            part.FileName = part.FileName.Remove(at, ToothPart.UnregisteredFileNameMark.Length);
            return true;
        }
    }
}
