// Stand-in for the CAD host's DentalHelperLib.SurgicalGuide.SurgicalGuideOutputManager (the output
// files of a case's surgical guide); not the host's code. One manager a case; it looks for the guide
// files in the case's project directory.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;

namespace DentalHelperLib.SurgicalGuide
{
    public class SurgicalGuideOutputManager
    {
        private static readonly Dictionary<Jaw, SurgicalGuideOutputManager> s_Managers = new Dictionary<Jaw, SurgicalGuideOutputManager>();

        private readonly Jaw m_Jaw;

        private SurgicalGuideOutputManager(Jaw jaw)
        {
            m_Jaw = jaw;
        }

        /// <summary>The case's manager (made once), or null without a case.</summary>
        public static SurgicalGuideOutputManager Instance(Jaw jaw)
        {
            if (jaw == null)
                return null;
            if (!s_Managers.TryGetValue(jaw, out SurgicalGuideOutputManager manager))
                s_Managers[jaw] = manager = new SurgicalGuideOutputManager(jaw);
            return manager;
        }

        /// <summary>Whether the case's project directory holds surgical guide files (their names start with "SurgicalGuide").</summary>
        public bool ProjectDirectoryContainsSurgicalGuideFiles =>
            m_Jaw.ProjectDir != null && Directory.Exists(m_Jaw.ProjectDir) && Directory.EnumerateFiles(m_Jaw.ProjectDir, "SurgicalGuide*").Any();

        /// <summary>How often the output state was reset.</summary>
        public int ResetCount { get; private set; }

        /// <summary>Forgets the output state of an earlier run.</summary>
        public void ResetOutputDataManager()
        {
            ResetCount++;
        }
    }
}
