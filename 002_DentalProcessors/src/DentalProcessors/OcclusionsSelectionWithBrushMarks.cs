using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The rest of the brush selection: what a part's marks are, and the mouse press on a part,
    /// which paints as the mouse moving over it does. A vertex is marked when its deformation weight
    /// is below DeformWeightBound (the brush sets it to 0, a clear part has 1 everywhere).
    /// </summary>
    public partial class OcclusionsSelectionWithBrush
    {
        /// <summary>Whether any vertex of the part is marked; false for a part without a mesh.</summary>
        public static bool IsSomethingMarked(ToothPart part)
        {
            return System.Array.Exists(part.GetDeformationWeights(), w => w < DeformWeightBound);
        }

        /// <summary>Whether every vertex of the part is marked; false for a part without a mesh.</summary>
        public static bool IsCompletelyMarkedTooth(ToothPart part)
        {
            double[] weights = part.GetDeformationWeights();
            return weights.Length > 0 && System.Array.TrueForAll(weights, w => w < DeformWeightBound);
        }

        /// <summary>A mouse press on a part: painted like a move over it, at the point hit, with the buttons held.</summary>
        protected void OnMouseMoveOverObject(object sender, OnMouseDownObjectArgs e)
        {
            ViewerObject part = sender as ViewerObject;
            OnMouseMoveOverObject(new ViewerMouseEventArgs(new ObjectPartInfo(part, part != null, e.CollisionPoint, Vec3.NaN, -1, -1)) { Button = Control.MouseButtons });
        }
    }
}
