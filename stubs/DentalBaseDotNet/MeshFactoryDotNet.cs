// Stand-in for the CAD host's mesh factory (DentalBaseDotNet.MeshFactoryDotNet); not the host's code.
namespace DentalBaseDotNet
{
    public static class MeshFactoryDotNet
    {
        /// <summary>
        /// Makes target (a new object when null) show the same mesh as source, at the same place,
        /// and returns it; the mesh is shared, not copied.
        /// </summary>
        public static unsafe ViewerObject CreateSharedMesh(ViewerObject source, ViewerObject target)
        {
            target = target ?? new ViewerObject();
            DentalBase.IMesh.AddRef(source.GetMesh());
            target.SetMesh(source.GetMesh());
            target.MatrixToWorld = source.MatrixToWorld;
            target.Viewer = source.Viewer;
            return target;
        }
    }
}
