// Stand-in for the CAD host's set of tooth part types (DentalData.ToothPartTypeCollection); not the host's code.
// Join and Minus change the collection itself and return it. The named sets are built anew on every
// read, from the part type names that carry the word the set is named after.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ToothPartTypeCollection : List<ToothPartType>
    {
        public ToothPartTypeCollection(params ToothPartType[] types)
            : base(types)
        {
        }

        public ToothPartTypeCollection(IEnumerable<ToothPartType> types)
            : base(types)
        {
        }

        public ToothPartTypeCollection Join(ToothPartTypeCollection other)
        {
            AddRange(other);
            return this;
        }

        public ToothPartTypeCollection Join(ToothPartType type)
        {
            Add(type);
            return this;
        }

        public ToothPartTypeCollection Minus(ToothPartTypeCollection other)
        {
            RemoveAll(other.Contains);
            return this;
        }

        public ToothPartTypeCollection Minus(ToothPartType type)
        {
            RemoveAll(t => t == type);
            return this;
        }

        /// <summary>Keeps the first of each type (the name is the host's).</summary>
        public void RemoveDuplictates()
        {
            var distinct = this.Distinct().ToList();
            Clear();
            AddRange(distinct);
        }

        /// <summary>Every part type whose name contains one of the words.</summary>
        private static ToothPartTypeCollection Named(params string[] words)
        {
            return new ToothPartTypeCollection(Enum.GetValues(typeof(ToothPartType)).Cast<ToothPartType>().Distinct()
                .Where(t => words.Any(w => t.ToString().IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        public static ToothPartTypeCollection ReducedParts => Named("Reduced");

        public static ToothPartTypeCollection AnatomicParts => Named("Anatomic");

        public static ToothPartTypeCollection MergedParts => Named("Merged");

        /// <summary>Only the merged parts are saved here; no part type is saved without merging.</summary>
        public static ToothPartTypeCollection MergedPartsAndPartsThatAreSavedWithoutMerging => MergedParts;

        /// <summary>The colour is chosen for the restoration's outer shapes: anatomic, pontic and merged parts.</summary>
        public static ToothPartTypeCollection PartsThatAreUsedForColorSelectionTool => Named("Anatomic", "Pontic", "Merged");
    

        /// <summary>The types in both collections, in this one's order (a new collection).</summary>
        public ToothPartTypeCollection Intersection(ToothPartTypeCollection other)
        {
            return new ToothPartTypeCollection(this.Where(other.Contains));
        }

        /// <summary>The types of the first set whose name also contains one of the words.</summary>
        private static ToothPartTypeCollection NamedAlso(ToothPartTypeCollection set, params string[] words)
        {
            return new ToothPartTypeCollection(set.Where(t => words.Any(w => t.ToString().IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        /// <summary>Merged parts that are bridges or waxups.</summary>
        public static ToothPartTypeCollection MergedBridgesOrWaxups => NamedAlso(MergedParts, "Bridge", "Waxup");

        public static ToothPartTypeCollection MergedPartsExcludingAbutments => MergedParts.Minus(NamedAlso(MergedParts, "Abutment"));

        /// <summary>Waxups that are reduced first (waxup and reduced in the name).</summary>
        public static ToothPartTypeCollection WaxupsReducedFirst => NamedAlso(Named("Waxup"), "Reduced");

        /// <summary>No part type is saved without merging (see MergedPartsAndPartsThatAreSavedWithoutMerging).</summary>
        public static ToothPartTypeCollection PartsThatAreSavedWithoutMerging => new ToothPartTypeCollection();

        /// <summary>The restoration's outer shapes: anatomic, reduced and pontic parts.</summary>
        public static ToothPartTypeCollection Reconstructions => Named("Anatomic", "Reduced", "Pontic");

        public static ToothPartTypeCollection Bottoms => Named("Bottom");

        /// <summary>The blanks that parts are milled from.</summary>
        public static ToothPartTypeCollection ProductionBlankTypes => Named("ProductionBlank");

        /// <summary>The blanks with their supports and decorations.</summary>
        public static ToothPartTypeCollection ProductionBlankRelatedTypes => Named("ProductionBlank", "ProductionSupport", "ProductionDecoration");
}
}
