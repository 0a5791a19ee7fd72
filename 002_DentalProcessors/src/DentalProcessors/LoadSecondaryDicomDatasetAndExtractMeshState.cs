/*
 * Progress of loading a secondary DICOM dataset and extracting its mesh, including a failure
 * state.
 */
namespace DentalProcessors;

public enum LoadSecondaryDicomDatasetAndExtractMeshState
{
    NoDicomDataLoaded,
    DicomDataLoaded,
    DicomDataLoadedAndMeshExtracted,
    FailedMeshExtraction
}
