// Stand-in for the CAD host's native voxel grid of 16-bit values (DentalBase.VoxelationShort, a copy of a DICOM
// volume's image); not the host's code. Only pointers to it are handed on here; its layout is not used.
namespace DentalBase
{
    public struct VoxelationShort
    {
    }
}
