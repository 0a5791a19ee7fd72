// Stand-in for the CAD host's DentalHelperLib.DistanceToAntagonistVisualizationLock (while held, the
// viewer's distance-to-antagonist colouring is switched off); not the host's code. Draws nothing;
// it counts the locks held.
using System;
using System.Threading;

namespace DentalHelperLib
{
    public class DistanceToAntagonistVisualizationLock : IDisposable
    {
        private static int s_Held;

        private bool m_Holds;

        public DistanceToAntagonistVisualizationLock(bool disableVisualization)
        {
            m_Holds = disableVisualization;
            if (m_Holds)
                Interlocked.Increment(ref s_Held);
        }

        /// <summary>Whether a lock is held, so the colouring is off.</summary>
        public static bool IsVisualizationDisabled => s_Held > 0;

        public void Dispose()
        {
            if (m_Holds)
                Interlocked.Decrement(ref s_Held);
            m_Holds = false;
        }
    }
}
