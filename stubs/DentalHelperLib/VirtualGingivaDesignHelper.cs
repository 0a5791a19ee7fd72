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

        /// <summary>Whether the wizard designs a virtual gingiva or wax-up bottom for the tooth: its design mode is set to one that
        /// designs (not Undefined, None, _NOT_APPLICABLE, Prohibited or ProhibitVirtualWaxup).</summary>
        public static bool GetDesignModeIsInWizard(Tooth t)
        {
            switch (GetDesignMode(t))
            {
                case VirtualGingivaDesignMode.Undefined:
                case VirtualGingivaDesignMode.None:
                case VirtualGingivaDesignMode._NOT_APPLICABLE:
                case VirtualGingivaDesignMode.Prohibited:
                case VirtualGingivaDesignMode.ProhibitVirtualWaxup:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Joins or cuts the bridges' tooth lists (in their order along the jaw) as the teeth's parameter
        /// VirtualGingivaConnectToNextBridgeConnectThresholdGap asks: a list is cut after a tooth whose value is below 0;
        /// a list is joined with the next one when its last tooth's value is above 0. NaN or unset changes nothing.
        /// </summary>
        public static void VirtualGingivaConnectToNextBridgeJoinOrCutToothListsDependingOn(List<ToothList> bridges)
        {
            if (bridges == null)
                return;
            for (int i = 0; i < bridges.Count; i++)
            {
                ToothList list = bridges[i];
                for (int k = 0; k < list.Count - 1; k++)
                {
                    double gap = list[k].GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextBridgeConnectThresholdGap, false) ?? double.NaN;
                    if (gap < 0)
                    {
                        var rest = new ToothList();
                        rest.AddRange(list.GetRange(k + 1, list.Count - k - 1));
                        list.RemoveRange(k + 1, list.Count - k - 1);
                        bridges.Insert(i + 1, rest);
                        break;
                    }
                }
            }
            for (int i = 0; i < bridges.Count - 1; i++)
            {
                ToothList left = bridges[i], right = bridges[i + 1];
                if (left.Count == 0 || right.Count == 0)
                    continue;
                double gap = left[left.Count - 1].GetConstructionParamIfSet(ConstructionParam.VirtualGingivaConnectToNextBridgeConnectThresholdGap, false) ?? double.NaN;
                if (gap > 0)
                {
                    left.AddRange(right);
                    bridges.RemoveAt(i + 1);
                    i--;
                }
            }
        }
    }
}
