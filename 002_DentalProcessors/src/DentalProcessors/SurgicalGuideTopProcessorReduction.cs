using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Linq;

namespace DentalProcessors
{
    public partial class SurgicalGuideTopProcessor
    {
        /// <summary>
        /// Reduces the guide top: the input part's mesh goes to CreateOrUpdateReducedGuideTopParts with
        /// the reduction's output part type. Aborted without an input mesh.
        /// </summary>
        public virtual unsafe RetVal RunReduction(ToothPart inputMeshTp, bool IsLowerJaw, AsyncOperationWatchDog watch_dog)
        {
            if (inputMeshTp == null || inputMeshTp.GetMesh() == null)
                return RetVal.Aborted;
            return CreateOrUpdateReducedGuideTopParts(inputMeshTp.GetMesh(), (ToothPartType)ReductionOutputToothPartType, watch_dog);
        }

        /// <summary>The guide top keeps no clearance mesh of its own.</summary>
        public virtual unsafe void ExtractClearanceMesh(JawType jawToWorkOn, ToothPartType part1, IMesh* part2, AsyncOperationWatchDog watch_dog)
        {
        }

        /// <summary>
        /// Takes the reduced guide top's parts (the bone reduction undercut masks of the static and the
        /// moving jaw) of the working jaw out of the case and the views.
        /// </summary>
        protected void RemoveSurgicalGuideTopReductionToothParts()
        {
            if (GetJaw() == null)
                return;
            foreach (ToothPartType type in new[] { ToothPartType.SurgicalBoneReductionGuideUndercutMask_static, ToothPartType.SurgicalBoneReductionGuideUndercutMask_moving })
            {
                ToothPart part = GetJaw().SurgicalGuideData.GetPartForWorkingJaw(CurrentWorkingJaw, type);
                if (part == null)
                    continue;
                GetJaw().RemovePart(part);
                ImplantPlanningHelper.RemoveObjectFromViews(part);
            }
        }

        /// <summary>The margins' last change times, joined; it changes whenever a margin is edited.</summary>
        protected string ComputeHashOfAllMarginLastChangeTIMEVALUES()
        {
            if (m_Margins == null)
                return string.Empty;
            return string.Join(";", m_Margins.Select(margin => margin == null ? "" : margin.LastChangeTIMEVALUE.ToString()));
        }
    }
}
