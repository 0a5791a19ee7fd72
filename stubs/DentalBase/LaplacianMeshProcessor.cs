// Stand-in for the CAD host's DentalBase.LaplacianMeshProcessor (native Laplacian mesh deformation state); not the host's code.
// Opaque: the stand-in keeps no state in it.
namespace DentalBase
{
    public struct LaplacianMeshProcessor
    {
    }
}
