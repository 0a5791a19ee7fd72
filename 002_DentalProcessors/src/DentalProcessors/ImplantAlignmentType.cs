/*
 * Implant alignment modes. Most entries name which axis (implant, prosthetic or angulated) is made
 * parallel to which target, either another axis in 3D or a given axis. MirrorSync and AlignTop
 * fall outside that pattern.
 */
namespace DentalProcessors;

public enum ImplantAlignmentType
{
    ParallelizeImplantAxisToImplantAxisIn3D,
    ParallelizeImplantAxisToGivenAxis,
    ParallelizeProstheticAxisToGivenAxis,
    ParallelizeProstheticAxisToProstheticAxisIn3D,
    ParallelizeImplantAxisToProstheticAxisIn3D,
    ParallelizeProstheticAxisToImplantAxisIn3D,
    ParallelizeImplantAxisToAngulatedAxisIn3D,
    ParallelizeProstheticAxisToAngulatedAxisIn3D,
    ParallelizeAngulatedAxisToGivenAxis,
    ParallelizeAngulatedAxisToAngulatedAxisIn3D,
    ParallelizeAngulatedAxisToProstheticAxisIn3D,
    ParallelizeAngulatedAxisToImplantAxisIn3D,
    MirrorSync,
    AlignTop
}
