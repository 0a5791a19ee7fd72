// Stand-in for the CAD host's DentalHelperLib.BarDesignHelper (questions about the bar design);
// not the host's code.
using DentalData;

namespace DentalHelperLib
{
    public static class BarDesignHelper
    {
        /// <summary>Whether the bar carries a split denture: the bar's control marks it so in its mesh data ("BarControlSplitDenture" above 0).</summary>
        public static bool IsSplitDentureBar(ToothPart bar)
        {
            return bar != null && (bar.GetMeshData_Int("BarControlSplitDenture") ?? 0) > 0;
        }

        /// <summary>Whether the wizard designs a bar on the tooth: its construction parameter BarDesignMode is set above 0.</summary>
        public static bool IsBarDesignInWizard(Tooth t)
        {
            double? mode = t?.GetConstructionParamOrNullIfNotDefined(ConstructionParam.BarDesignMode);
            return mode.HasValue && !double.IsNaN(mode.Value) && mode.Value > 0;
        }

        /// <summary>As IsBarDesignInWizard, or the tooth holds a bar part (Bar, BarConstruction) already.</summary>
        public static bool IsBarDesignInWizardOrBarAlreadyExists(Tooth t)
        {
            return IsBarDesignInWizard(t) || (t != null && (t[ToothPartType.Bar] != null || t[ToothPartType.BarConstruction] != null));
        }

        /// <summary>Whether a bar may be designed on the tooth whatever its reconstruction type (the setting BarDesignModeForAnyReconstructionTypeAllowed).</summary>
        public static bool IsBarDesignAllowed(Tooth t)
        {
            return t != null && Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed;
        }
    }
}
