// Stand-in for the CAD host's DentalBaseDotNet.OnApplyTransformationToMeshEvent (the handler of a matrix applied to an
// object's mesh); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnApplyTransformationToMeshEvent(ViewerObject objThatChanged, Matrix4 transformationMatrixThatIsAppliedToMesh);
}
