// Stand-in for the CAD host's set of reconstruction types (DentalData.ReconstructionTypeCollection); not the host's code.
using System.Collections.Generic;
using System.Linq;
using System;

namespace DentalData
{
    public class ReconstructionTypeCollection : List<ReconstructionType>
    {
        public ReconstructionTypeCollection(params ReconstructionType[] types)
            : base(types)
        {
        }

        public ReconstructionTypeCollection(IEnumerable<ReconstructionType> types)
            : base(types)
        {
        }

        public static implicit operator ReconstructionTypeCollection(ReconstructionType type)
        {
            return new ReconstructionTypeCollection(type);
        }

        public ReconstructionTypeCollection Join(ReconstructionTypeCollection other)
        {
            AddRange(other);
            return this;
        }

        public ReconstructionTypeCollection Minus(ReconstructionTypeCollection other)
        {
            RemoveAll(other.Contains);
            return this;
        }

        /// <summary>Every reconstruction type whose name contains one of the words.</summary>
        private static ReconstructionTypeCollection Named(params string[] words)
        {
            return new ReconstructionTypeCollection(System.Enum.GetValues(typeof(ReconstructionType)).Cast<ReconstructionType>().Distinct()
                .Where(t => words.Any(w => t.ToString().IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0)).ToArray());
        }

        public static ReconstructionTypeCollection All => Named("");

        public static ReconstructionTypeCollection Crowns => Named("Crown");

        public static ReconstructionTypeCollection BiteSplints => Named("BiteSplint");

        public static ReconstructionTypeCollection Pontics => Named("Pontic");

        /// <summary>Teeth that carry no restoration: none, missing, natural, antagonist, model.</summary>
        public static ReconstructionTypeCollection TeethWithoutReconstruction => new ReconstructionTypeCollection(ReconstructionType.None, ReconstructionType.NoReconstruction,
            ReconstructionType.Missing, ReconstructionType.MissingTooth, ReconstructionType.Natural, ReconstructionType.NaturalTooth, ReconstructionType.Antagonist, ReconstructionType.Model);

        public static ReconstructionTypeCollection Waxups => Named("Waxup");

        /// <summary>Teeth that are missing or carry no reconstruction.</summary>
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction => new ReconstructionTypeCollection(
            ReconstructionType.None, ReconstructionType.Missing, ReconstructionType.MissingTooth, ReconstructionType.AlreadyExtracted);

        public ReconstructionTypeCollection Join(ReconstructionType type)
        {
            Add(type);
            return this;
        }

        public static ReconstructionTypeCollection Reduced => Named("Reduced");

        public static ReconstructionTypeCollection ReducedAndOffsetSurfaces => Named("Reduced", "Offset");

        /// <summary>The reconstructions whose visible form the smile design shapes: anatomic forms, veneers, waxups, mock-ups, and implant teeth.</summary>
        public static ReconstructionTypeCollection SmileDesignCompatible => Named("Anatomic", "Veneer", "Waxup", "Mockup").Join(ReconstructionType.Implant);

        public static ReconstructionTypeCollection Inlays => Named("Inlay", "Onlay");

        /// <summary>The full-contour reconstructions, with the inlays, veneers, overlay crowns and press-fit ones that switch to reduced.</summary>
        public static ReconstructionTypeCollection Anatomic => Named("Anatomic").Join(new ReconstructionTypeCollection(ReconstructionType.Inlay, ReconstructionType.Veneer, ReconstructionType.OverlayCrown, ReconstructionType.Pressfit));

        /// <summary>The reconstruction types that are a reconstruction: all but those of teeth without one.</summary>
        public static ReconstructionTypeCollection TeethWithReconstructions => All.Minus(TeethWithoutReconstruction);

        /// <summary>The pontics, the wax-up pontics among them.</summary>
        public static ReconstructionTypeCollection PonticsOrWaxupPontic => Pontics;

        /// <summary>The reconstructions made on a preparation margin when the tooth has no implant: crowns, inlays, onlays, veneers, copings.</summary>
        public static ReconstructionTypeCollection PreparationMarginReconstructionTypesWhenImplantTypeIsNone => Named("Crown", "Inlay", "Onlay", "Veneer", "Coping");

        /// <summary>The offset surfaces (copings, substructures, offset crowns).</summary>
        public static ReconstructionTypeCollection OffsetSurfaces => Named("Offset");

        /// <summary>The hybrid restorations.</summary>
        public static ReconstructionTypeCollection Hybrid => Named("Hybrid");

        /// <summary>The missing teeth.</summary>
        public static ReconstructionTypeCollection MissingTooth => new ReconstructionTypeCollection(ReconstructionType.Missing, ReconstructionType.MissingTooth);

        /// <summary>The teeth without a reconstruction type.</summary>
        public static ReconstructionTypeCollection None => new ReconstructionTypeCollection(ReconstructionType.None);

        /// <summary>The reconstructions of teeth that stand in the scan: all but the pontics and the missing teeth.</summary>
        public static ReconstructionTypeCollection TeethReconstructionTypesWhereASegmentableToothInTheScanDataIsExpected => All.Minus(Pontics).Minus(TeethMissingOrWithoutReconstruction);

        public static ReconstructionTypeCollection Provisionals => Named("Provisional");

        public static ReconstructionTypeCollection Telescopes => Named("Telescope");

        public static ReconstructionTypeCollection TelescopesOrHybrid => Named("Telescope", "Hybrid");

        public static ReconstructionTypeCollection Overpress => Named("Overpress");

        public static ReconstructionTypeCollection Bars => Named("Bar");

        /// <summary>The teeth made from prefabricated (stock) teeth.</summary>
        public static ReconstructionTypeCollection PreManufactured => Named("PreManufactured", "Prefabricated", "Stock");

        /// <summary>The teeth that stay as they are: healthy or restored before.</summary>
        public static ReconstructionTypeCollection HealthyToothOrPreviouslyReconstructedTooth => Named("Healthy", "Previous", "Existing", "Natural");
    }
}
