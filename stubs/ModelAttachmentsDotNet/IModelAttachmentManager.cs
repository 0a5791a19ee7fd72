// Stand-in for the CAD host's model attachment manager interface (ModelAttachmentsDotNet.IModelAttachmentManager); not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IModelAttachmentManager
    {
        DentalBaseDotNet.Viewer Viewer { get; }

        /// <summary>Model space to the scene.</summary>
        DentalBaseDotNet.Matrix4 PostAlignmentTransform { get; }

        DentalBaseDotNet.Matrix4 PostAlignmentTransformInverse { get; }

        DentalBaseDotNet.CPlane GetBottomPlane(bool upper);

        ModelBase GetModelBase(bool upper);

        void AddMeshController(MeshController controller);

        void RequestControllerFocusForMesh(MeshController controller);

        bool UpdateAttachmentValidity();
    }
}
