using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Placing a loaded pontic model on the tooth's target part.
    /// </summary>
    public partial class PlacePonticProcessor
    {
        /// <summary>
        /// Turns the model (its axes as loaded: mesial and occlusal) onto the tooth's mesial and
        /// occlusal axes, sets its bottom (its lowest point along the occlusal axis, centred) on
        /// the location, or on the target's centre without one, and adds it to the tooth. Returns
        /// null when placed, else the error text.
        /// </summary>
        public static string PlacePontic(Tooth t, ToothPart model, ToothPart targetPart, Vec3? targetLocation)
        {
            if (model == null || model.TriangleCount == 0)
                return "ModelFileEmpty: " + model?.FileName;
            Vec3 occlusal = Valid(t.AxisOcclusal) ? t.AxisOcclusal : Valid(targetPart.AxisOcclusal) ? targetPart.AxisOcclusal : Vec3.AxisZ;
            occlusal = occlusal.GetNormalized();
            Vec3 mesial = Valid(t.AxisMesial) ? t.AxisMesial : model.AxisMesial;
            mesial = mesial - occlusal * mesial.Dot(occlusal);
            if (!Valid(mesial))
            {
                mesial = System.Math.Abs(occlusal.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY;
                mesial = mesial - occlusal * mesial.Dot(occlusal);
            }
            mesial = mesial.GetNormalized();
            Vec3 modelOcclusal = model.AxisOcclusal.GetNormalized();
            Vec3 modelMesial = model.AxisMesial.GetNormalized();
            Matrix4 fromModel = Matrix4.TransformationFromCoordinateSystem(modelMesial, modelOcclusal.Cross(modelMesial), modelOcclusal, Vec3.Zero);
            Matrix4 toTooth = Matrix4.TransformationToCoordinateSystem(mesial, occlusal.Cross(mesial), occlusal);
            Matrix4 turn = model.MatrixToWorld * fromModel * toTooth;
            Vec3[] corners = model.GetVerticesInWorld().Select(p => fromModel.Mult(p)).Select(p => toTooth.Mult(p)).ToArray();
            double bottom = corners.Min(p => p.Dot(occlusal));
            Vec3 centre = corners.Aggregate(Vec3.Zero, (sum, p) => sum + p) / corners.Length;
            Vec3 bottomCentre = centre + occlusal * (bottom - centre.Dot(occlusal));
            Vec3 at = targetLocation ?? targetPart.GetCenter();
            model.MatrixToWorld = turn * Matrix4.Translation(at - bottomCentre);
            model.AxisOcclusal = occlusal;
            model.AxisMesial = mesial;
            t.AddPart(model);
            model.IsAddedToViewer = true;
            return null;
        }

        /// <summary>
        /// Moves the model along its occlusal axis until its highest point stands the desired
        /// distance off the lowest point of the antagonists (the antagonist parts of the other
        /// jaw's teeth); without antagonists it stays where it is.
        /// </summary>
        public static void MoveModelAgainstAntagonist(ToothPart model, Tooth tooth, double desiredDistanceToAntagonist)
        {
            Jaw jaw = tooth.Jaw;
            if (jaw == null || tooth.IsUpper == null || model.VertexCount == 0)
                return;
            Vec3[] antagonist = jaw.Teeth.Where(o => o.IsUpper == !tooth.IsUpper)
                .SelectMany(o => o.Parts).Where(p => p.PartType == ToothPartType.Antagonist && p.VertexCount > 0)
                .Distinct().SelectMany(p => p.GetVerticesInWorld()).ToArray();
            if (antagonist.Length == 0)
                return;
            Vec3 occlusal = model.AxisOcclusal.GetNormalized();
            double top = model.GetVerticesInWorld().Max(p => p.Dot(occlusal));
            double opposing = antagonist.Min(p => p.Dot(occlusal));
            model.MatrixToWorld = model.MatrixToWorld * Matrix4.Translation(occlusal * (opposing - desiredDistanceToAntagonist - top));
        }

        private static bool Valid(Vec3 v)
        {
            return !v.isNaN_Or_Infinity && !v.isZeroVector;
        }
    }
}
