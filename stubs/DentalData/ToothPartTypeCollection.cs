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

        /// <summary>Every part type.</summary>
        public static ToothPartTypeCollection All => new ToothPartTypeCollection(Enum.GetValues(typeof(ToothPartType)).Cast<ToothPartType>().Distinct());

        /// <summary>No part type.</summary>
        public static ToothPartTypeCollection None => new ToothPartTypeCollection();

        /// <summary>The step that chooses how the DICOM volume is aligned shows the scans it is aligned to.</summary>
        public static ToothPartTypeCollection VisibleInSelectDICOMAlignmentWorkflowProcessor => Named("Scan");
    }
}
