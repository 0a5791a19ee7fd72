/*
 * Where an accumulated mesh lies: in DICOM coordinates, in scan coordinates, or nowhere. Undefined
 * is -1, so None is 0.
 */
namespace DentalProcessors;

public enum AccumulatedMeshBelonging
{
    Undefined = -1,
    None,
    InDicomCoordinates,
    InScanCoordinates
}
