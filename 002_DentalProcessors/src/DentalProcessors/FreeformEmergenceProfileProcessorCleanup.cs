using System;
using System.Runtime.InteropServices;
using DentalData;

namespace DentalProcessors
{
    public partial class FreeformEmergenceProfileProcessor
    {
        /// <summary>The gingiva's vertices that the step may move: those without the label marking areas outside the emergence profile; null without a mesh.</summary>
        private int? CountFreeformableVertices(ToothPart gingiva)
        {
            if (gingiva.VertexCount == 0)
                return null;
            int count = 0;
            for (int i = 0; i < gingiva.VertexCount; i++)
                if ((gingiva.GetVertexFeatureLabel(i) & _notEmergenceProfileFeatureLabel) == 0)
                    count++;
            return count;
        }

        /// <summary>Frees the native restriction of the emergence profile, if one was made.</summary>
        private unsafe void Cleanup()
        {
            if (_restrictFreeformEmergence != null)
                Marshal.FreeHGlobal((IntPtr)_restrictFreeformEmergence);
            _restrictFreeformEmergence = null;
        }
    }
}
