/*
 * Holds the new state value passed along when the secondary DICOM dataset loading and mesh
 * extraction state changes.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalServices;
using System.Diagnostics.Contracts;

namespace DentalProcessors
{
    public class LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments
    {
        public LoadSecondaryDicomDatasetAndExtractMeshState NewState;
    }
}
