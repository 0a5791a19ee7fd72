using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsProcessor
    {
        /// <summary>
        /// The bridge the step works on next among the bridges found (in their order along the jaw): the bridge in
        /// progress wins with priority 0; else the first bridge among the tried teeth with a tooth whose model loading is
        /// still of high priority, with HighPriority; else the bridge of a single tried tooth, else the first bridge among
        /// the tried teeth, with priority 0. Null when no bridge holds a tried tooth.
        /// </summary>
        protected virtual List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
        {
            if (CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0 && CurrentBridgeTeeth[0] != null)
            {
                priority = 0;
                return CurrentBridgeTeeth;
            }
            List<Tooth> first = null;
            foreach (List<Tooth> bridge in allBridges ?? new List<List<Tooth>>())
            {
                if (bridge == null || bridge.Count == 0 || !IsBridgeInToothList(bridge, tryTeeth))
                    continue;
                if (bridge.Any(IsToothModelLoadingStillHighPriority))
                {
                    priority = HighPriority;
                    System.GC.KeepAlive(this);
                    return bridge;
                }
                if (tryTeeth.Count == 1 && bridge.Contains(tryTeeth[0]))
                {
                    priority = 0;
                    return bridge;
                }
                if (first == null)
                    first = bridge;
            }
            priority = 0;
            return first;
        }

        /// <summary>
        /// Moves the bridge's models (all together) so that the two moving points, on the models, come onto the two
        /// clicked points: the segment between the moving points is turned onto the one between the clicked points about
        /// its middle, which then goes onto theirs. The moving points move with the models. False when a point is not
        /// finite or the moving points coincide.
        /// </summary>
        protected bool RegisterBridgeModelTeethToClickPoints(List<Tooth> teeth, Vec3 staticPoint01, Vec3 staticPoint02, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
        {
            if (teeth == null || staticPoint01.isNaN_Or_Infinity || staticPoint02.isNaN_Or_Infinity || movingPoint01.isNaN_Or_Infinity || movingPoint02.isNaN_Or_Infinity)
                return false;
            Vec3 from = movingPoint02 - movingPoint01, to = staticPoint02 - staticPoint01;
            if (from.GetLength() < 1e-9)
                return false;
            Vec3 middle = (movingPoint01 + movingPoint02) / 2, target = (staticPoint01 + staticPoint02) / 2;
            Matrix4 motion = (to.GetLength() < 1e-9 ? Matrix4.Identity : Matrix4.Rotation(from, to, middle)) * Matrix4.Translation(target - middle);
            foreach (Tooth tooth in teeth)
            {
                ToothPart model = GetBridgeToothModel(tooth);
                if (model == null)
                    continue;
                Vec3 occlusal = model.AxisOcclusal, mesial = model.AxisMesial;
                model.MatrixToWorld = model.MatrixToWorld * motion;
                model.AxisOcclusal = motion.MultDirMatrix(occlusal).GetNormalized();
                if (!mesial.isNaN_Or_Infinity)
                    model.AxisMesial = motion.MultDirMatrix(mesial).GetNormalized();
            }
            movingPoint01 = motion.Mult(movingPoint01);
            movingPoint02 = motion.Mult(movingPoint02);
            System.GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// The centre of the model's cervical border in the model's own coordinates (its mesh's): the centre of its
        /// longest open border; for a closed model, the centre of its vertices in the lowest tenth of its height along
        /// its own z axis (the library's occlusal axis). NaN without a mesh.
        /// </summary>
        protected static unsafe Vec3 GetCenterOfCervicalBorder(ToothPart model)
        {
            if (model == null || model.VertexCount == 0)
                return Vec3.NaN;
            MeshWay border = MeshWay.GetLongestBoundary(model, FeatureLabel.None, FeatureLabel.MESH_EDGELABEL_BORDER, false);
            if (border != null && border.Count > 0)
                return border.GetCenter();
            DentalBase.IMesh* mesh = model.GetMesh();
            var local = new List<Vec3>();
            for (int i = 0; i < mesh->VertexCount; i++)
                local.Add(mesh->GetVertex(i));
            double low = local.Min(v => v.z), high = local.Max(v => v.z);
            double limit = low + (high - low) / 10;
            List<Vec3> bottom = local.Where(v => v.z <= limit).ToList();
            Vec3 sum = Vec3.Zero;
            foreach (Vec3 v in bottom)
                sum += v;
            return sum / bottom.Count;
        }
    }
}
