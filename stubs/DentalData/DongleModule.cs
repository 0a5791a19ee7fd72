// Stand-in for the CAD host's licence modules under the name DongleModule; not the host's code.
// A thin name: the module numbers the processors ask DentalHelperLib.DongleChecks about.
namespace DentalData
{
    public static class DongleModule
    {
        /// <summary>The implant planning module.</summary>
        public const int ImplantPlanningCore = 11;
    }
}
