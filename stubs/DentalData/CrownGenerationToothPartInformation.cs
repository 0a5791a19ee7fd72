// Stand-in for the CAD host's DentalData.CrownGenerationToothPartInformation (what the crown generation service left
// on a part it made: its result and whether the user accepted, rejected or has yet to unlock it); not the host's code.
// The marks are kept in the part's mesh data, under their own name or with "ToothModel" before it.
namespace DentalData
{
    public static class CrownGenerationToothPartInformation
    {
        public static int? GetMetaData_IntForCrownGen(ToothPart tp, string key)
        {
            return tp?.GetMeshData_Int(key) ?? tp?.GetMeshData_Int("ToothModel" + key);
        }

        /// <summary>Whether the part was made by the crown generation service (it carries a result).</summary>
        public static bool IsCrownGenerationToothPart(ToothPart tp)
        {
            return GetMetaData_IntForCrownGen(tp, "Result") != null;
        }

        /// <summary>Whether the user accepted the crown; null while undecided.</summary>
        public static bool? IsAcceptedCrown(ToothPart tp)
        {
            int? accepted = GetMetaData_IntForCrownGen(tp, "CloudCrownGenerationAccepted");
            return accepted == null ? (bool?)null : accepted > 0;
        }

        /// <summary>Whether the user rejected the crown; null while undecided.</summary>
        public static bool? IsRejectedCrown(ToothPart tp)
        {
            int? accepted = GetMetaData_IntForCrownGen(tp, "CloudCrownGenerationAccepted");
            return accepted == null ? (bool?)null : accepted <= 0;
        }

        /// <summary>Whether the crown stays locked until the user accepts it.</summary>
        public static bool? IsLockedCrown(ToothPart tp)
        {
            return GetMetaData_IntForCrownGen(tp, "CloudCrownGenerationLockCrownUntilAccept") > 0;
        }
    }
}
