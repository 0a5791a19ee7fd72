using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class PreparationMarginProcessor
    {
        /// <summary>
        /// The heuristic check of the preparation margins against the tooth numbers: along the jaw, the margin of each of the
        /// teeth has to lie between the margins of its neighbours with margins (the margin centres, projected on the line
        /// between the neighbours' centres, strictly between them). A tooth at an end of the row, or a jaw with fewer than
        /// three margins, is not judged. When a margin is out of order, the teeth are named in a message (unless silent)
        /// and the check fails.
        /// </summary>
        public static bool CheckPreparationsAreConsistentWithOtherTeethAndShowMessage(List<Tooth> teeth, bool silent)
        {
            var outOfOrder = new List<Tooth>();
            foreach (Tooth t in teeth ?? new List<Tooth>())
            {
                if (t?.Jaw == null || t[ToothPartType.PreparationMargin] == null)
                    continue;
                List<Tooth> row = t.Jaw.TeethSortedAlongJaw.Where(o => o.IsUpper == t.IsUpper && o[ToothPartType.PreparationMargin] != null).ToList();
                int i = row.IndexOf(t);
                if (i <= 0 || i >= row.Count - 1)
                    continue;
                Vec3 a = row[i - 1][ToothPartType.PreparationMargin].GetCenter();
                Vec3 b = t[ToothPartType.PreparationMargin].GetCenter();
                Vec3 c = row[i + 1][ToothPartType.PreparationMargin].GetCenter();
                Vec3 ac = c - a;
                double squareLength = ac.Dot(ac);
                if (!(squareLength > 0))
                    continue;
                double along = (b - a).Dot(ac) / squareLength;
                if (!(along > 0 && along < 1))
                    outOfOrder.Add(t);
            }
            if (outOfOrder.Count == 0)
                return true;
            if (!silent)
            {
                string numbers = string.Join(", ", outOfOrder.Select(t => t.ToothNumberForDisplay));
                DentalGUIHelper.ExoNotification.Show("The preparation margins of the teeth " + numbers + " do not lie in the order of their tooth numbers.",
                    "Preparation margins", MessageBoxImage.Warning, false);
            }
            return false;
        }
    }
}
