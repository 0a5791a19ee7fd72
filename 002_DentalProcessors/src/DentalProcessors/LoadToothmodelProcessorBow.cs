using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class LoadToothmodelProcessor
    {
        /// <summary>
        /// Registers the loaded bow onto the preparations of the teeth: for each tooth with a preparation (GetPreparation) and
        /// a library model, the centre of the model's bottom (its lowest level along the occlusal axis, on its centre) is
        /// to sit on the centre of the preparation's margin level (the preparation's lowest level, on its centre). The
        /// models move together, rigidly, by the best fit of these pairs. A tooth without an occlusal axis takes its
        /// model's when estimating is allowed, else it is left out. False when no tooth has a preparation and a model.
        /// </summary>
        protected virtual bool RegisterBowWithPreparations(List<Tooth> teeth, bool mayEstimateAxis)
        {
            var from = new List<Vec3>();
            var to = new List<Vec3>();
            foreach (Tooth t in teeth ?? new List<Tooth>())
            {
                ToothPart model = GetLibraryModel(t);
                ToothPart preparation = GetPreparation(t);
                if (model == null || preparation == null || model.VertexCount == 0 || preparation.VertexCount == 0)
                    continue;
                Vec3 occlusal = t.AxisOcclusal;
                if (occlusal.isNaN_Or_Infinity || occlusal.GetLength() < 1e-9)
                {
                    if (!mayEstimateAxis)
                        continue;
                    occlusal = model.AxisOcclusal;
                }
                occlusal = occlusal.GetNormalized();
                from.Add(LowestLevelOnCenter(model, occlusal));
                to.Add(LowestLevelOnCenter(preparation, occlusal));
            }
            Matrix4? motion = RigidPointFit.Fit(from, to);
            if (motion == null)
                return false;
            MoveBow(teeth, motion.Value);
            System.GC.KeepAlive(this);
            return true;
        }

        /// <summary>The tooth's preparation: its part of a type of the step's input that is a preparation or a stump; null when it has none.</summary>
        protected ToothPart GetPreparation(Tooth t)
        {
            return t?.GetPartByType(GetInputParts().Intersection(ToothPartTypeCollection.Preparations.Join(ToothPartType.Stump)));
        }

        /// <summary>The part's centre moved along the axis down to the part's lowest level along it.</summary>
        private static Vec3 LowestLevelOnCenter(ToothPart part, Vec3 axis)
        {
            Vec3 center = part.GetCenter();
            double lowest = part.GetVerticesInWorld().Min(v => v.Dot(axis));
            return center + axis * (lowest - center.Dot(axis));
        }
    }
}
