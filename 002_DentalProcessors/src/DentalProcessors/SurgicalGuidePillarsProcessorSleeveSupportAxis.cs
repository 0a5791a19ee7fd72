using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class SurgicalGuidePillarsProcessor
    {
        /// <summary>
        /// The longitudinal axis of a sleeve support (world coordinates): the sleeve axis the pillar of its tooth keeps,
        /// else the support's own occlusal axis; the zero vector without a support.
        /// </summary>
        public static Vec3 DetermineSleeveSupportAxis(ToothPart support)
        {
            if (support == null)
                return Vec3.Zero;
            ToothPart pillar = support.Tooth?[ToothPartType.ImplantPlanningSleevePillarStructure];
            Vec3? sleeveAxis = pillar?.GetMeshData_Direction(MetaDataKeyForSleevePillarSleeveAxis, true);
            if (sleeveAxis.HasValue && !sleeveAxis.Value.isNaN_Or_Infinity && !sleeveAxis.Value.isZeroVector)
                return sleeveAxis.Value.GetNormalized();
            return support.AxisOcclusal.GetNormalized();
        }
    }
}
