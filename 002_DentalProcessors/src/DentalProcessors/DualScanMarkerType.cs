/*
 * Which kind of scan a dual-scan marker belongs to: patient or prosthesis.
 */
namespace DentalProcessors;

public enum DualScanMarkerType
{
    Patient,
    Prosthesis
}
