// Stand-in for the CAD host's grouping of teeth (DentalData.ToothSorter); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public static class ToothSorter
    {
        /// <summary>
        /// The runs of teeth that stand next to each other in one jaw (11 21 22, or 37 36), each run in the
        /// order of Tooth.ArchPosition (upper jaw from 18 to 28, lower from 38 to 48); connectors and
        /// reconstruction types are not asked. Single teeth form a run of their own only when singleTeethToo is set.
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

        /// <summary>The bridges among the teeth (runs of teeth that share a part); single teeth are no bridge.</summary>
        public static List<ToothList> FindBridges(List<Tooth> teeth)
        {
            return FindBridges(teeth, false);
        }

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

        /// <summary>Sorts the teeth in place along the arches (ArchPosition: upper jaw from 18 to 28, then lower jaw).</summary>
        public static void SortTeethAlongJaw(List<Tooth> teeth)
        {
            List<Tooth> sorted = teeth.OrderBy(ArchPosition).ToList();
            teeth.Clear();
            teeth.AddRange(sorted);
        }

        /// <summary>
        /// The bridges among the teeth (runs of teeth that share a part, as FindBridges finds them)
        /// and the teeth that belong to none; tooth 0 is taken only with includeToothZero, and with
        /// sortAlongJaw each bridge and the single teeth are sorted along the arches.
        /// </summary>
        public static void FindBridges(List<Tooth> teeth, bool includeToothZero, bool sortAlongJaw, out List<ToothList> bridges, out List<Tooth> teethWithoutBridges)
        {
            List<Tooth> taken = teeth.Where(t => includeToothZero || t.ToothNumber != 0).ToList();
            List<ToothList> found = FindBridges(taken, false);
            bridges = found;
            teethWithoutBridges = taken.Where(t => !found.Any(b => b.Contains(t))).ToList();
            if (!sortAlongJaw)
                return;
            foreach (ToothList bridge in bridges)
                SortTeethAlongJaw(bridge);
            SortTeethAlongJaw(teethWithoutBridges);
        }

        /// <summary>The runs of neighbouring teeth (as the two-argument form) in which no tooth has one of the reconstruction types: such teeth end a run and are left out.</summary>
        public static List<List<Tooth>> FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(List<Tooth> teeth, bool singleTeethToo, ReconstructionTypeCollection interruptingReconstructionTypes)
        {
            var runs = new List<List<Tooth>>();
            foreach (List<Tooth> run in FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teeth, true))
            {
                List<Tooth> current = null;
                foreach (Tooth t in run)
                {
                    if (interruptingReconstructionTypes != null && interruptingReconstructionTypes.Contains(t.ReconstructionType))
                        current = null;
                    else if (current == null)
                        runs.Add(current = new List<Tooth> { t });
                    else
                        current.Add(t);
                }
            }
            return singleTeethToo ? runs : runs.Where(r => r.Count > 1).ToList();
        }

        /// <summary>The bridges among the teeth (as the five-argument form) with no part type interrupting them.</summary>
        public static List<ToothList> FindBridges(List<Tooth> teeth, bool singleTeethToo, bool includeToothZero, ToothPartTypeCollection connectingTypes)
        {
            return FindBridges(teeth, singleTeethToo, includeToothZero, connectingTypes, null);
        }

        /// <summary>Sorts the teeth by how far along the jaw they stand from the tooth of the number (nearest first).</summary>
        public static void SortTeethByDistanceToGivenToothNumberAlongJaw(List<Tooth> teeth, int toothNumber)
        {
            int place = Tooth.ArchPosition(toothNumber);
            List<Tooth> sorted = teeth.OrderBy(t => System.Math.Abs(Tooth.ArchPosition(t.ToothNumber) - place)).ToList();
            teeth.Clear();
            teeth.AddRange(sorted);
        }

        /// <summary>The bridge the tooth is part of among its jaw's teeth (the tooth alone when it shares no part).</summary>
        public static List<Tooth> FindBridge(Tooth t, bool includeToothZero)
        {
            List<Tooth> teeth = t.Jaw?.Teeth.Where(o => includeToothZero || o.ToothNumber != 0 || o == t).ToList() ?? new List<Tooth> { t };
            return FindBridges(teeth, true).First(b => b.Contains(t));
        }

        public static int TOOTH_NUMBER_TO_EXTENDED(int toothNumber)
        {
            return Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNumber);
        }

        public static bool VALID_TOOTH_NUMBER(int toothNumber)
        {
            return Tooth.VALID_TOOTH_NUMBER(toothNumber);
        }

        public static bool INVALID_TOOTH_NUMBER(int toothNumber)
        {
            return !Tooth.VALID_TOOTH_NUMBER(toothNumber);
        }

        /// <summary>Orders the two teeth along the jaw (the first one before the second).</summary>
        public static void SortTeethAlongJaw(ref Tooth first, ref Tooth second)
        {
            if (first != null && second != null && Tooth.TOOTH_NUMBER_TO_EXTENDED(first.ToothNumber) > Tooth.TOOTH_NUMBER_TO_EXTENDED(second.ToothNumber))
            {
                Tooth t = first;
                first = second;
                second = t;
            }
        }

        /// <summary>Orders the teeth of each bridge along the jaw, and the bridges by their first tooth.</summary>
        public static void SortTeethAlongJaw<T>(List<T> bridges) where T : List<Tooth>
        {
            foreach (T bridge in bridges)
                SortTeethAlongJaw(bridge);
            bridges.Sort((a, b) => (a.Count == 0 ? int.MaxValue : Tooth.TOOTH_NUMBER_TO_EXTENDED(a[0].ToothNumber)).CompareTo(b.Count == 0 ? int.MaxValue : Tooth.TOOTH_NUMBER_TO_EXTENDED(b[0].ToothNumber)));
        }

        /// <summary>The bridge of the tooth, tooth 0 left out.</summary>
        public static List<Tooth> FindBridge(Tooth t)
        {
            return FindBridge(t, false);
        }

        /// <summary>The runs of neighbouring teeth, split at teeth of the interrupting types.</summary>
        public static List<List<Tooth>> FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(List<Tooth> teeth, bool singleTeethToo, ReconstructionTypeCollection interruptingReconstructionTypes, bool includeToothZero)
        {
            return FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teeth, singleTeethToo, interruptingReconstructionTypes);
        }

        /// <summary>A copy of the teeth sorted along the jaw.</summary>
        public static List<Tooth> GetSortedTeethAlongJaw(List<Tooth> teeth)
        {
            var sorted = new List<Tooth>(teeth);
            SortTeethAlongJaw(sorted);
            return sorted;
        }

        /// <summary>
        /// As the three-argument form, further split between neighbours that the comparison tells apart: two neighbours
        /// x, y stay in one bridge while compare(x, y) and compare(y, x) give the same answer.
        /// </summary>
        public static List<List<Tooth>> FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(List<Tooth> teeth, bool singleTeethToo, ReconstructionTypeCollection interruptingReconstructionTypes, System.Func<Tooth, Tooth, bool?> compare)
        {
            var result = new List<List<Tooth>>();
            foreach (List<Tooth> run in FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teeth, true, interruptingReconstructionTypes))
            {
                var part = new List<Tooth>();
                foreach (Tooth t in run)
                {
                    if (part.Count > 0 && compare != null && compare(part[part.Count - 1], t) != compare(t, part[part.Count - 1]))
                    {
                        result.Add(part);
                        part = new List<Tooth>();
                    }
                    part.Add(t);
                }
                if (part.Count > 0)
                    result.Add(part);
            }
            if (!singleTeethToo)
                result.RemoveAll(b => b.Count < 2);
            return result;
        }

        /// <summary>Sorts the parts along the jaw by their (first) teeth; parts without a tooth go last.</summary>
        public static void SortTeethAlongJaw(List<ToothPart> parts)
        {
            List<ToothPart> sorted = parts.OrderBy(p => p.Tooth != null && Tooth.ValidToothNumber(p.Tooth.ToothNumber) ? Tooth.ArchPosition(p.Tooth.ToothNumber) : int.MaxValue).ToList();
            parts.Clear();
            parts.AddRange(sorted);
        }
    }
}
