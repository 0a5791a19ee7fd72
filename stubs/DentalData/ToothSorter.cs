// Stand-in for the CAD host's DentalData.ToothSorter (orders teeth along the arch and groups them into
// bridges); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public static class ToothSorter
    {
        /// <summary>Position along the arch: upper jaw from 18 to 28, then lower jaw from 38 to 48; tooth 0 first.</summary>
        public static int ArchPosition(Tooth tooth)
        {
            int quadrant = tooth.ToothNumber / 10, unit = tooth.ToothNumber % 10;
            switch (quadrant)
            {
                case 1: return 10 - unit;
                case 2: return 10 + unit;
                case 3: return 30 - unit;
                case 4: return 30 + unit;
                default: return 0;
            }
        }

        /// <summary>
        /// Groups the teeth into bridges: neighbours along the arch (of the same jaw) belong to one bridge
        /// when a part of one of the connecting types is held by both. A tooth that holds a part of an
        /// interrupting type (a bridge splitter) ends its bridge. Single teeth come as bridges of one when
        /// singleTeethToo is set; tooth 0 (the whole jaw) only when includeToothZero is set.
        /// </summary>
        public static List<ToothList> FindBridges(List<Tooth> teeth, bool singleTeethToo, bool includeToothZero, ToothPartTypeCollection connectingTypes, ToothPartTypeCollection interruptTypes)
        {
            var bridges = new List<ToothList>();
            ToothList current = null;
            Tooth previous = null;
            foreach (Tooth tooth in teeth.Where(t => includeToothZero || t.ToothNumber != 0).Distinct().OrderBy(ArchPosition))
            {
                bool connected = previous != null && previous.IsUpper == tooth.IsUpper
                    && (interruptTypes == null || previous.GetPartByType(interruptTypes) == null)
                    && previous.Parts.Any(p => connectingTypes.Contains(p.PartType) && p.Teeth.Contains(tooth));
                if (!connected)
                {
                    current = new ToothList();
                    bridges.Add(current);
                }
                current.Add(tooth);
                previous = tooth;
            }
            return singleTeethToo ? bridges : bridges.Where(b => b.Count > 1).ToList();
        }
    }
}
