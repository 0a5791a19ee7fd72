// Stand-in for the CAD host's licence module numbers under the name Dongle (DentalHelperLib.Dongle); not the host's code.
// A thin name: a processor names its module here, and the licence question about it goes to
// DongleChecks, which refuses.
namespace DentalHelperLib
{
    public static class Dongle
    {
        public enum ModuleID
        {
            CrownBottomGeneration = 4,
            DeveloperInternal = 5,
        }

        // The three-state licence check of the static jaw's DICOM to mesh registration (0 not asked
        // yet, 1 being asked or refused, 2 granted).
        public static int RegisterDicomToMeshForStaticJawCheckState;

        /// <summary>The licence question for a module: handed on to DongleChecks, which refuses.</summary>
        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
        }

        /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
        public static void ReportActivatorCheckFailure()
        {
            DongleChecks.ReportMissingLicense(0);
        }

        /// <summary>Whether the licence module is activated for good: handed on to DongleChecks, which refuses.</summary>
        public static bool DongleModuleActivePermanently(uint moduleId)
        {
            return DongleChecks.DongleActivatorCheckSyncT((int)moduleId, 0);
        }

        // The three-state licence checks of the DICOM to DICOM registrations of the static and the
        // moving jaw (0 not asked yet, 1 being asked or refused, 2 granted).
        public static int RegisterDicomToDicomForStaticJawCheckState;

        public static int RegisterDicomToDicomForMovingJawCheckState;
    }
}
