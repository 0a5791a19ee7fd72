// Stand-in for the CAD host's DentalHelperLib.IProcessorControl (its static parameter helpers); not the host's code.
using System.Collections.Generic;
using DentalData;

namespace DentalHelperLib
{
    public static class IProcessorControl
    {
        /// <summary>A flag parameter combined over the teeth: set (non-zero) on any tooth that defines it; the default when no tooth does.</summary>
        public static bool? GetCombinedNullableParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param, bool? defaultValue)
        {
            bool? combined = null;
            foreach (Tooth t in teeth)
            {
                double? value = t.GetConstructionParamOrNullIfNotDefined(param);
                if (value.HasValue && !double.IsNaN(value.Value))
                    combined = (combined ?? false) || value.Value != 0.0;
            }
            return combined ?? defaultValue;
        }

        /// <summary>As GetCombinedNullableParameterForAllTeeth, with a default that is never null.</summary>
        public static bool GetCombinedParameterForAllTeeth(List<Tooth> teeth, ConstructionParam param, bool defaultValue)
        {
            return GetCombinedNullableParameterForAllTeeth(teeth, param, defaultValue).Value;
        }
    }
}
