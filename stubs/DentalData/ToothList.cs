// Stand-in for the CAD host's DentalData.ToothList (a list of teeth); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ToothList : List<Tooth>
    {
        /// <summary>
        /// The teeth's numbers as shown to the user, separated by commas; distinct keeps each number
        /// once, sorted orders them.
        /// </summary>
        public static string ToothNumbersCommaseparated(ToothList teeth, bool distinct, bool sorted)
        {
            IEnumerable<int> numbers = teeth.Where(t => t != null).Select(t => t.ToothNumber);
            if (distinct)
                numbers = numbers.Distinct();
            if (sorted)
                numbers = numbers.OrderBy(n => n);
            return string.Join(", ", numbers);
        }

        public static string ToothNumbersCommaseparated(IEnumerable<Tooth> teeth, bool distinct, bool sorted)
        {
            var list = new ToothList();
            list.AddRange(teeth);
            return ToothNumbersCommaseparated(list, distinct, sorted);
        }

        /// <summary>The teeth's numbers as shown to the user, separated by commas; sorted orders them.</summary>
        public static string ToothNumbersForDisplay(IEnumerable<Tooth> teeth, bool sorted)
        {
            return ToothNumbersCommaseparated(teeth, false, sorted);
        }

        /// <summary>Whether the lists hold the same teeth (ignoringOrder: in any order).</summary>
        public static bool AreEqual(List<Tooth> a, List<Tooth> b, bool ignoringOrder)
        {
            if (a == null || b == null)
                return a == b;
            return ignoringOrder ? a.Count == b.Count && a.All(b.Contains) && b.All(a.Contains) : a.SequenceEqual(b);
        }

        /// <summary>The teeth that carry a reconstruction (not missing, natural, antagonist ...).</summary>
        public static List<Tooth> GetTeethWithRealReconstructionTypes(List<Tooth> teeth)
        {
            return teeth.Where(t => !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType)).ToList();
        }

        /// <summary>The teeth's numbers for a file name, joined by underscores; sorted orders them.</summary>
        public static string ToothNumbersForFileNames(IEnumerable<Tooth> teeth, bool sorted)
        {
            IEnumerable<int> numbers = teeth.Where(t => t != null).Select(t => t.ToothNumber);
            return string.Join("_", sorted ? numbers.OrderBy(n => n) : numbers);
        }

        public static List<Tooth> GetUpperTeeth(List<Tooth> teeth)
        {
            return teeth.Where(t => t.IsUpper == true).ToList();
        }

        public static List<Tooth> GetLowerTeeth(List<Tooth> teeth)
        {
            return teeth.Where(t => t.IsLower == true).ToList();
        }

        /// <summary>The teeth of the upper jaw (true) or of the lower jaw (false); all teeth for null.</summary>
        public static List<Tooth> GetLowerOrUpperTeeth(List<Tooth> teeth, bool? upper)
        {
            return teeth.Where(t => upper == null || t.IsUpper == upper).ToList();
        }

        public ToothList()
        {
        }

        public ToothList(IEnumerable<Tooth> teeth)
            : base(teeth)
        {
        }

        /// <summary>A list of the one tooth.</summary>
        public ToothList(Tooth tooth)
        {
            Add(tooth);
        }

        /// <summary>Whether the list holds the same teeth as the other (in any order).</summary>
        public bool AreEqual(List<Tooth> other)
        {
            return AreEqual(this, other, true);
        }

        /// <summary>The teeth's numbers as shown to the user (sorted when asked).</summary>
        public string ToothNumbersForDisplay(bool sorted)
        {
            return ToothNumbersForDisplay(this, sorted);
        }

        public string ToothNumbersForFileNames(bool sorted)
        {
            return ToothNumbersForFileNames(this, sorted);
        }
    }
}
