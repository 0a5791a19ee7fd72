// Stand-in for the CAD host's DentalData.ToothSorter (orders teeth along the jaw and finds bridges); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public static class ToothSorter
    {
        /// <summary>
        /// The bridges among the teeth: runs of teeth that share a part (each run once, in the
        /// teeth's order); with includeSingleTeeth a tooth that shares nothing is a run of its own.
        /// </summary>
        public static List<ToothList> FindBridges(List<Tooth> teeth, bool includeSingleTeeth)
        {
            var bridges = new List<ToothList>();
            var done = new HashSet<Tooth>();
            foreach (Tooth t in teeth)
            {
                if (done.Contains(t))
                    continue;
                var bridge = new ToothList();
                var open = new Stack<Tooth>(new[] { t });
                while (open.Count > 0)
                {
                    Tooth c = open.Pop();
                    if (!done.Add(c))
                        continue;
                    bridge.Add(c);
                    foreach (Tooth o in c.Parts.SelectMany(p => p.Teeth).Where(o => teeth.Contains(o) && !done.Contains(o)))
                        open.Push(o);
                }
                if (bridge.Count > 1 || includeSingleTeeth)
                    bridges.Add(bridge);
            }
            return bridges;
        }
    }
}
