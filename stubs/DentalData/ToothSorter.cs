// Stand-in for the CAD host's grouping of teeth (DentalData.ToothSorter); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public static class ToothSorter
    {
        /// <summary>
        /// The runs of teeth that stand next to each other in one jaw (11 21 22, or 36 37), each run from the
        /// patient's right to left; connectors and reconstruction types are not asked. Single teeth form a run
        /// of their own only when singleTeethToo is set.
        /// </summary>
        public static List<List<Tooth>> FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(List<Tooth> teeth, bool singleTeethToo)
        {
            var runs = new List<List<Tooth>>();
            foreach (Tooth t in teeth.Where(t => Tooth.ValidToothNumber(t.ToothNumber)).OrderBy(t => Tooth.ArchPosition(t.ToothNumber)))
            {
                List<Tooth> last = runs.LastOrDefault();
                if (last != null && last[last.Count - 1].IsUpper == t.IsUpper && Tooth.ArchPosition(t.ToothNumber) - Tooth.ArchPosition(last[last.Count - 1].ToothNumber) == 1)
                    last.Add(t);
                else
                    runs.Add(new List<Tooth> { t });
            }
            return singleTeethToo ? runs : runs.Where(r => r.Count > 1).ToList();
        }
    }
}
