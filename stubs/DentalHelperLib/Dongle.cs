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

        /// <summary>Whether the licence module is activated for good: handed on to DongleChecks, which refuses.</summary>
        public static bool DongleModuleActivePermanently(uint moduleId)
        {
            return DongleChecks.DongleActivatorCheckSyncT((int)moduleId, 0);
        }
    }
}
