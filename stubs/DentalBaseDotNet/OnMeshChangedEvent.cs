// Stand-in for the CAD host's DentalBaseDotNet.OnMeshChangedEvent (an object's mesh or placement changed); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMeshChangedEvent(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged,
                                            bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease);
}
