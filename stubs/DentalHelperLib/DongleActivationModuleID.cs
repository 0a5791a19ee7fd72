// Stand-in for the CAD host's licence module numbers under the name DongleActivationModuleID
// (DentalHelperLib); not the host's code. A thin name: a processor names its module here, and the
// licence question about it goes to DongleChecks, which refuses.
namespace DentalHelperLib
{
    public static class DongleActivationModuleID
    {
        /// <summary>The surgical guide module (the number its steps ask the licence for).</summary>
        public const uint SurgicalGuideInfoGeneration = 34;
    }
}
