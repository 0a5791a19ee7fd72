// Stand-in for the CAD host's mesh provider of an attachment component (ModelAttachmentsDotNet.MeshProvider: it makes
// the component's mesh from the library's mesh source and gives the handles that reshape it); not the host's code.
// A tube is a closed cylinder of the source's radius and height along z, a prism a four-sided one.
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace ModelAttachmentsDotNet
{
    public class MeshProvider
    {
        public MeshProvider(ModelAttachmentLibraryEntry.MeshSource source)
        {
            Source = source;
        }

        public ModelAttachmentLibraryEntry.MeshSource Source { get; }

        /// <summary>Whether the mesh was made.</summary>
        public bool Valid { get; private set; }

        /// <summary>The component's mesh in the scene at the origin of its placement, or null without a source.</summary>
        public ViewerObject CreateObject(Scene scene)
        {
            if (Source == null || scene == null)
                return null;
            int slices = Source is ModelAttachmentLibraryEntry.Prism ? 4 : 16;
            ViewerObject obj = MeshFactoryDotNet.CreateCylinder(scene, Vec3.Zero, Vec3.AxisZ, (float)Source.Radius, (float)Source.Height, slices, 1, 1, FeatureLabel.plain, FeatureLabel.plain, FeatureLabel.plain);
            Valid = obj != null && obj.VertexCount > 0;
            return obj;
        }

        /// <summary>The handles that reshape the mesh at its placement: one controller per component.</summary>
        public MeshController ObtainMeshController(IModelAttachmentManager manager, ref Matrix4 matrixToWorld)
        {
            return Valid ? new MeshController() : null;
        }

        /// <summary>Reshapes the mesh after the parameters in dirty changed: the stand-in's meshes keep their shape.</summary>
        public void UpdateMesh(ViewerObject obj, ref Matrix4 matrixToWorld, SortedSet<string> dirty)
        {
        }

        /// <summary>The last reshaping after a move: the stand-in's meshes keep their shape.</summary>
        public void FinalUpdateMesh(ref Matrix4 matrixToWorld, SortedSet<string> dirty)
        {
        }
    }
}
