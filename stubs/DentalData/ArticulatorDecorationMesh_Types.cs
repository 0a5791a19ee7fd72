// Stand-in for the CAD host's DentalData.ArticulatorDecorationMesh_Types (the kinds of decoration meshes of an
// articulator); not the host's code. The sources name none of its members.
namespace DentalData
{
    public enum ArticulatorDecorationMesh_Types
    {
    }
}
