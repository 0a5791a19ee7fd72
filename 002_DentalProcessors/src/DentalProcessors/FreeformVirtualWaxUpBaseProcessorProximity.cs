using System;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class FreeformVirtualWaxUpBaseProcessor
    {
        /// <summary>Frees the native helpers of the step: the visualisation helper and the two minimal thickness point searches.</summary>
        private unsafe void ReleaseNativeResources()
        {
            if (m_VisualizeHelper != null)
                Marshal.FreeHGlobal((IntPtr)m_VisualizeHelper);
            m_VisualizeHelper = null;
            PointSearch.Release(m_minThicknessPointSearchLower);
            m_minThicknessPointSearchLower = null;
            PointSearch.Release(m_minThicknessPointSearchUpper);
            m_minThicknessPointSearchUpper = null;
        }

        /// <summary>Shows how near the part comes to its tooth's gingiva bottom (false colours up to the gingiva height); nothing without a bottom.</summary>
        public void UpdateBottomProximity(ToothPart part)
        {
            Tooth t = part.Tooth;
            ToothPart bottom = t?[ToothPartType.GingivaBottom];
            if (bottom == null || bottom == part)
                return;
            ViewerObject.VisualizeDistancesWithFalseColorsInTexture(part, bottom, 0, t.GetConstructionParam(ConstructionParam.GingivaHeight));
        }
    }
}
