using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class VirtualWaxUpBaseProcessor
    {
        /// <summary>
        /// Lowers the gingiva where a virtual thimble crown of its teeth is put on along its occlusal axis: gingiva vertices within
        /// the crown's outline (seen along the axis) that stand above the crown's lowest point are moved down to it.
        /// Error without a gingiva mesh.
        /// </summary>
        public static unsafe RetVal AdaptGingivaToAllowInsertionOfPossibleThimbleCrownParts(ToothPart tpGingiva, AsyncOperationWatchDog watchDog)
        {
            IMesh* gingiva = tpGingiva == null ? null : (IMesh*)tpGingiva.GetMesh();
            if (gingiva == null)
                return RetVal.Error;
            foreach (Tooth t in tpGingiva.Teeth)
            {
                ToothPart crown = t[ToothPartType.VirtualThimbleCrown];
                IMesh* crownMesh = crown == null ? null : (IMesh*)crown.GetMesh();
                if (crownMesh == null || crownMesh->VertexCount == 0)
                    continue;
                if (watchDog != null && watchDog.CancellationPending)
                    throw new UserBreakException();
                Vec3 axis = crown.AxisOcclusal.GetNormalized();
                Vec3 center = new Vec3(0, 0, 0);
                double lowest = double.MaxValue;
                for (int i = 0; i < crownMesh->VertexCount; i++)
                {
                    center = center + crownMesh->GetVertex(i);
                    lowest = System.Math.Min(lowest, crownMesh->GetVertex(i).Dot(axis));
                }
                center = center / crownMesh->VertexCount;
                double radius = 0;
                for (int i = 0; i < crownMesh->VertexCount; i++)
                {
                    Vec3 d = crownMesh->GetVertex(i) - center;
                    radius = System.Math.Max(radius, (d - axis * d.Dot(axis)).Length);
                }
                for (int i = 0; i < gingiva->VertexCount; i++)
                {
                    Vec3 v = gingiva->GetVertex(i), d = v - center;
                    double height = v.Dot(axis);
                    if (height > lowest && (d - axis * d.Dot(axis)).Length <= radius)
                        gingiva->SetVertex(i, v - axis * (height - lowest));
                }
            }
            return RetVal.OK;
        }
    }
}
