// Stand-in for the CAD host's DentalBase.D3dInterop (the native buffer shared with the 3D drawing); not the host's code.
// Nothing is drawn here: the struct is opaque.
namespace DentalBase
{
    public struct D3dInterop
    {
    }
}
