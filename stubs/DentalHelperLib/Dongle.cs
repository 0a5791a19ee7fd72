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
    }
}
