using System;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    public partial class ImplantPlanningUtilities
    {
        /// <summary>
        /// Gives the implant its drilling channel: a cylinder about the implant's axis as wide as the implant, from its
        /// apex out through its top as far again as the implant is long (the way the drill goes). It is a part of the
        /// implant's tooth in place of a channel the tooth had, attached to the implant (it moves with it) and shown only
        /// when the implant positioning shows channels by default. An implant without a tooth or mesh gets none.
        /// </summary>
        public static void CreateDrillingChannelForImplant(PlanningImplant implant)
        {
            Tooth tooth = implant?.Tooth;
            if (tooth == null || implant.VertexCount == 0)
                return;
            Vec3 axis = implant.AxisUp;
            Vec3[] vertices = implant.GetVerticesInWorld();
            Vec3 center = implant.GetCenter();
            double bottom = vertices.Min(v => (v - center).Dot(axis)), top = vertices.Max(v => (v - center).Dot(axis));
            double radius = vertices.Max(v => ((v - center) - axis * (v - center).Dot(axis)).GetLength());
            double length = top - bottom;
            Vec3 apex = center + axis * bottom;

            ViewerObject cylinder = MeshFactoryDotNet.CreateCylinder(implant.Scene, apex + axis * length, axis, (float)radius, (float)(2 * length),
                Config.ApplicationSettings.AddRemoveMeshCreateCylinderSlices, Config.ApplicationSettings.AddRemoveMeshCreateCylinderStacks, 1,
                FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel);
            var channel = new ToothPart(ToothPartType.DrillingChannel, implant.Scene);
            channel.SetMeshFrom(cylinder, false);
            cylinder.Viewer.RemoveObject(cylinder, true);

            ToothPart former = tooth[ToothPartType.DrillingChannel];
            if (former != null)
            {
                implant.DeattachViewerObjectFromPlanningImplant(former);
                tooth.RemovePart(former);
                implant.Scene?.RemoveObject(former, true);
            }
            channel.Visible = ImplantPositioningProcessor.ShowDrillingChannelsByDefault;
            tooth.AddPart(channel);
            implant.Scene?.AddObject(channel);
            implant.AttachViewerObjectToPlanningImplant(channel);
        }
    }
}
