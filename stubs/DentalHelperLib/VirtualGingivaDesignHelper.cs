// Stand-in for the CAD host's DentalHelperLib.VirtualGingivaDesignHelper (which virtual gingiva or wax-up bottom
// design a tooth gets); not the host's code. A tooth's design mode is its construction parameter
// VirtualGingivaDesign (Undefined while it is not set).
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.Config;

namespace DentalHelperLib
{
    public static class VirtualGingivaDesignHelper
    {
        public static VirtualGingivaDesignMode GetDesignMode(Tooth t)
        {
            double? value = t?.GetConstructionParamOrNullIfNotDefined(ConstructionParam.VirtualGingivaDesign);
            return value == null || double.IsNaN(value.Value) ? VirtualGingivaDesignMode.Undefined : (VirtualGingivaDesignMode)(int)value.Value;
        }

        /// <summary>The design modes of the teeth, each once.</summary>
        public static IEnumerable<VirtualGingivaDesignMode> GetDesignModes(List<Tooth> teeth)
        {
            return teeth.Select(GetDesignMode).Distinct();
        }

        /// <summary>A design on a bottom cannot be made while the tooth has no bottom part yet.</summary>
        public static bool IsDesignNotPossibleRightNowDueToMissingBottoms(Tooth t)
        {
            VirtualGingivaDesignMode mode = GetDesignMode(t);
            bool onBottom = mode == VirtualGingivaDesignMode.Bottom || mode == VirtualGingivaDesignMode.ProtectedBottom;
            return onBottom && t.GetPartByType(ToothPartTypeCollection.Bottoms) == null;
        }

        public static bool IsDesignNotPossibleRightNowDueToMissingBottoms(List<Tooth> teeth)
        {
            return teeth.Any(IsDesignNotPossibleRightNowDueToMissingBottoms);
        }
    }
}
