// Stand-in for the CAD host's licence (dongle) checks (DentalHelperLib.DongleChecks); not the host's code.
// This is the one licence class; the other names under which the code asks (Module1, ...) hand on
// to it. No licence is present here: no module is activated and every check refuses.
using System;
using System.Collections.Generic;

namespace DentalHelperLib
{
    public static class DongleChecks
    {
        public enum Module_ID
        {
            RECONSTRUCTION_AND_ANTAG_PROCESSOR = 1,
            PROSTHETIC_PROVISIONAL_CROWN_TOP = 2,
            PROSTHETIC_TOOTH_PRESET_EXPORT = 3,
        }

        /// <summary>The licence modules activated on this machine: none.</summary>
        public static HashSet<int> ActivatedModules => new HashSet<int>();

        /// <summary>Whether the licence module is activated: never.</summary>
        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return ActivatedModules.Contains(moduleId);
        }

        /// <summary>Whether the licence grants the named feature: never.</summary>
        public static bool IsFeatureLicensed(string feature)
        {
            return false;
        }

        /// <summary>What a failed check does: it reports the missing licence.</summary>
        public static void ReportMissingLicense(int moduleId)
        {
            Console.Error.WriteLine(moduleId == 0 ? "A licence module is not activated." : $"Licence module {moduleId} is not activated.");
        }
    }
}
