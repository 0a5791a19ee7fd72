// Stand-in for the CAD host's DentalHelperLib.IProcessorControl (a processor control's helpers over teeth); not the host's code.
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalHelperLib
{
    public static class IProcessorControl
    {
        /// <summary>The switch parameter combined over the teeth: on when one tooth that sets it has it on; the default when none sets it.</summary>
        public static bool GetCombinedParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param, bool defaultValue)
        {
            return GetCombinedNullableParameterForAllTeeth(teeth, param, defaultValue) ?? defaultValue;
        }

        /// <summary>As GetCombinedParameterForAllTeeth; null without teeth.</summary>
        public static bool? GetCombinedNullableParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param, bool defaultValue)
        {
            if (teeth == null || teeth.Count == 0)
                return null;
            List<double> set = teeth.Select(t => t.GetConstructionParamOrNullIfNotDefined(param)).Where(v => v.HasValue).Select(v => v.Value).ToList();
            return set.Count == 0 ? defaultValue : set.Any(v => v != 0);
        }
    }
}
