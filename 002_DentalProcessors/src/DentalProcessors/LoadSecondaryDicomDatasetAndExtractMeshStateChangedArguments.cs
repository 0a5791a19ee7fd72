/*
 * Wraps a single LoadSecondaryDicomDatasetAndExtractMeshState value in the public NewState field.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments
    {
        public LoadSecondaryDicomDatasetAndExtractMeshState NewState;
    }
}
