// Stand-in for the CAD host's DentalBaseDotNet.MeshFileFormat (the format a mesh file is read or written in); not the host's code.
namespace DentalBaseDotNet
{
    public enum MeshFileFormat
    {
        Invalid_AutoDetect = 0,
        Unknown = Invalid_AutoDetect,
        Generic,
        PlyBinary,
        EOFF,
    }
}
