// Stand-in for the CAD host's DentalHelperLib.Ortho.DataManager (the ortho data of a case: planned and segmented
// teeth); not the host's code.
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalHelperLib.Ortho
{
    public static class DataManager
    {
        /// <summary>The tooth's planned part (the intermediate step tooth with gingiva) if it has one, else its segmented tooth, else null.</summary>
        public static ToothPart GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(Tooth t)
        {
            return t[ToothPartType.TT_OrthoIntermediateStepToothGingiva] ?? t[ToothPartType.TT_OrthoSegmentedTooth];
        }

        /// <summary>Whether the planned tooth was moved away from its initial place: its placement is no longer the identity; null for no part.</summary>
        public static bool? HasOrthoToothBeenMoved(ToothPart plannedPart)
        {
            if (plannedPart == null)
                return null;
            return plannedPart.MatrixToWorld.ToString() != DentalBaseDotNet.Matrix4.Identity.ToString();
        }

        /// <summary>Whether any of the planned teeth was moved; null for no parts.</summary>
        public static bool? HasOrthoToothBeenMoved(List<ToothPart> plannedParts)
        {
            if (plannedParts == null || plannedParts.Count == 0)
                return null;
            return plannedParts.Any(p => HasOrthoToothBeenMoved(p) == true);
        }

        /// <summary>
        /// Takes the axes of each tooth's planned tooth (its OrthoPlanModel) from the directions kept in its meta data
        /// ("OcclusalDirection", "MesialDirection", in world coordinates); an axis without such data stays as it is.
        /// </summary>
        public static void UpdateOrthoPlannedToothAxesFromMetaData(List<Tooth> teeth)
        {
            foreach (Tooth t in teeth)
            {
                ToothPart planned = t[ToothPartType.OrthoPlanModel];
                if (planned == null)
                    continue;
                DentalBaseDotNet.Vec3? occlusal = planned.GetMeshData_Direction("OcclusalDirection", true);
                DentalBaseDotNet.Vec3? mesial = planned.GetMeshData_Direction("MesialDirection", true);
                if (occlusal.HasValue)
                    planned.AxisOcclusal = occlusal.Value;
                if (mesial.HasValue)
                    planned.AxisMesial = mesial.Value;
            }
        }

        /// <summary>Whether the ortho plan gives the tooth a restoration (it holds an ortho plan restorative model); null when the tooth has no ortho data (neither a planned nor a segmented tooth).</summary>
        public static bool? IsOrthoRestorativeTooth(Tooth t)
        {
            if (t.GetPartByType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels) != null)
                return true;
            if (GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(t) == null)
                return null;
            return false;
        }

        /// <summary>The ortho part a virtual preparation was made on (the part that carries it, when that is a part of the ortho plan), or null.</summary>
        public static ToothPart GetOrthoPartOfVirtualPreparationPart(ToothPart virtualPreparation)
        {
            return virtualPreparation?.ChildObjectParent is ToothPart carrier && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(carrier.PartType) ? carrier : null;
        }

        /// <summary>The tooth's ortho-reduced part (the restorative target of the ortho plan) for the preparation, or null; the preparation and the flag do not change which part that is here.</summary>
        public static ToothPart GetOrthoReducedToothTargetRestorativePart(Tooth t, ToothPart preparation, bool? flag)
        {
            return t.GetPartByType(ToothPartTypeCollection.OrthoReducedParts);
        }
    }
}
