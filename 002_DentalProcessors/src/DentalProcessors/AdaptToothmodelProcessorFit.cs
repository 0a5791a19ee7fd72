using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class AdaptToothmodelProcessor
    {
        /// <summary>
        /// Adapts the model part in place to the tooth's preparation (GetPreparationPart, else the
        /// tooth's input part): the model's bottom (its lowest level along the tooth's occlusal axis, the
        /// model's when the tooth has none, else the z axis of the model's placement, which the loading
        /// gives a library model as its occlusal axis; on its centre) is set onto the preparation's (the
        /// margin it stands on, on its centre). Without a preparation the model stays as it is.
        /// </summary>
        public virtual void FinalizeActionForTooth(Tooth tooth, ToothPart tpAdapt)
        {
            ToothPart preparation = GetPreparationPart(tooth) ?? GetPartForInput(tooth);
            if (tpAdapt == null || preparation == null || tpAdapt.TriangleCount == 0 || preparation.TriangleCount == 0)
            {
                System.GC.KeepAlive(this);
                return;
            }
            Vec3 axis = tooth.AxisOcclusal;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                axis = tpAdapt.AxisOcclusal;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                axis = tpAdapt.MatrixToWorld.MultDirMatrix(Vec3.AxisZ);
            axis = axis.GetNormalized();
            Vec3 shift = BottomOnCenter(preparation, axis) - BottomOnCenter(tpAdapt, axis);
            tpAdapt.MatrixToWorld = tpAdapt.MatrixToWorld * Matrix4.Translation(shift);
            tpAdapt.ApplyTransformationToMesh();
            tpAdapt.SetProcessorsUsed(GetType());
            System.GC.KeepAlive(this);
        }

        private static Vec3 BottomOnCenter(ToothPart part, Vec3 axis)
        {
            double lowest = double.PositiveInfinity;
            foreach (Vec3 v in part.GetVerticesInWorld())
                lowest = System.Math.Min(lowest, v.Dot(axis));
            Vec3 center = part.GetCenter();
            return center + axis * (lowest - center.Dot(axis));
        }
    }
}
