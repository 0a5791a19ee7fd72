using DentalData;

namespace DentalProcessors
{
    public partial class ProvisionalCrownBottomProcessor
    {
        /// <summary>
        /// The provisional crown's bottom made from its top: the top's mesh moved inwards along its vertex normals by the
        /// wall thickness of the tooth's kind (IntPrepThicknessMolars for molars, IntPrepThicknessPremolars for premolars,
        /// IntPrepThicknessCanines for the front teeth) and turned to face inwards, placed as the top with its occlusal axis.
        /// Null without the top's mesh or tooth, or when the thickness is not positive.
        /// </summary>
        protected unsafe ToothPart Create_Crown_Bottom(ToothPart crownTop)
        {
            Tooth t = crownTop?.Tooth;
            if (t == null || crownTop.GetMesh() == null)
                return null;
            int position = t.PositionInQuadrant;
            ConstructionParam wall = position >= 6 ? ConstructionParam.IntPrepThicknessMolars
                : position >= 4 ? ConstructionParam.IntPrepThicknessPremolars : ConstructionParam.IntPrepThicknessCanines;
            double thickness = t.GetConstructionParam(wall);
            if (!(thickness > 0))
                return null;
            var bottom = new ToothPart(ToothPartType.ProvisionalCrownBottom, crownTop.Scene);
            bottom.SetMesh(MeshVertexNormals.Offset(crownTop.GetMesh(), -thickness));
            bottom.InvertMeshOrientation();
            bottom.MatrixToWorld = crownTop.MatrixToWorld;
            bottom.AxisOcclusal = crownTop.AxisOcclusal;
            System.GC.KeepAlive(this);
            return bottom;
        }
    }
}
