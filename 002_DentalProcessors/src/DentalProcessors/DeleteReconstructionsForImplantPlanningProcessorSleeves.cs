using DentalData;
using System.Collections.Generic;

namespace DentalProcessors
{
    // The sleeve, kit and protocol helper of the step, which DeleteImplantManager also uses: built before the rest of the
    // class, which waits for its base DeleteReconstructionsProcessor (core).
    public partial class DeleteReconstructionsForImplantPlanningProcessor
    {
        /// <summary>
        /// A null or empty list does nothing. The sleeve and drill protocol are removed from the
        /// tooth by calls on those objects, while the kit data is only set to null.
        /// </summary>
        public static void RemoveSleeveKitProtocolLibrariesFromTeeth(List<Tooth> teeth)
        {
            if (teeth != null && teeth.Count > 0)
            {
                foreach (Tooth tooth in teeth)
                {
                    if (tooth.SurgicalGuideConfiguration != null)
                    {
                        if (tooth.SurgicalGuideConfiguration.Sleeve != null)
                            tooth.SurgicalGuideConfiguration.Sleeve.RemoveFromTooth();
                        if (tooth.SurgicalGuideConfiguration.SurgicalKitData != null)
                            tooth.SurgicalGuideConfiguration.SurgicalKitData = null;
                        if (tooth.SurgicalGuideConfiguration.DrillProtocol != null)
                            tooth.SurgicalGuideConfiguration.DrillProtocol.RemoveFromTooth();
                    }
                }
            }
        }
    }
}
