using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class OrthoModelEditInterface
    {
        /// <summary>
        /// Takes the part's deformation data anew from its mesh as it is now (after a change such as a
        /// text attachment): the current mesh is the undeformed state, so every vertex's deformation
        /// vector is zero. A part without a mesh is left alone.
        /// </summary>
        public static unsafe void RecalculateDeformationData(ToothPart part)
        {
            if (part.GetMesh() == null)
            {
                return;
            }
            for (int i = 0; i < part.GetMesh()->VertexCount; i++)
            {
                part.GetVertexAt(i).DeformationVector = Vec3.Zero;
            }
        }
    }
}
