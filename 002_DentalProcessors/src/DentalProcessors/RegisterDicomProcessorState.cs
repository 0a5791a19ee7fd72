/*
 * States of DICOM registration: none, three-point, best fit, manual, radio-opaque markers and
 * automatic CT-to-mesh. There is also an error state for inconsistent registration information.
 */
namespace DentalProcessors;

public enum RegisterDicomProcessorState
{
    NoRegistrationDone,
    ThreePointRegistrationDone,
    BeforeBestFitRegistration,
    PerformingBestFitRegistration,
    BestFitRegistrationDone,
    ManualRegistrationDone,
    ErrorInconsistentRegistrationInformation,
    DefinitionOfRadioOpaqueMarkersDone,
    MatchingOfRadioOpaqueMarkersDone,
    PerformingAutomaticCTtoMeshRegistration,
    AutomaticCTtoMeshRegistrationDone
}
