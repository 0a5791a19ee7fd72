using DentalBaseDotNet;
using DentalData;
using DentalData.SurgicalGuideData;
using DentalHelperLib;
using DentalLib.GraphicalUserControls;
using static DentalLib.GraphicalUserControls.LoadSecondaryDicomDatasetAndExtractMeshState;

namespace DentalProcessors
{
    /// <summary>
    /// Holds the new state reported when this load and extraction state changes.
    /// </summary>
    public class LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments
    {
        public LoadSecondaryDicomDatasetAndExtractMeshState NewState;
    }
}
