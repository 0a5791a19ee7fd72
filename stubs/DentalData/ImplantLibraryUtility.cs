// Stand-in for the CAD host's DentalData.ImplantLibraryUtility (helpers around the implant library); not the host's code.
namespace DentalData
{
    public static class ImplantLibraryUtility
    {
        /// <summary>An implant library configuration and the part loaded from it.</summary>
        public class ImplantConfigSet
        {
            public ImplantConfig ImplantConfig { get; set; }

            public ToothPart ToothPartLoadedFromThisConfig { get; set; }

            public ImplantConfigSet()
            {
            }

            public ImplantConfigSet(ImplantConfig implantConfig, ToothPart toothPartLoadedFromThisConfig)
            {
                ImplantConfig = implantConfig;
                ToothPartLoadedFromThisConfig = toothPartLoadedFromThisConfig;
            }
        }

        /// <summary>The configurations of a tooth's implant system, from the implant up.</summary>
        public class ImplantConfigSetup
        {
            public System.Collections.Generic.List<ImplantConfigSet> CurrentImplantConfigSetup { get; } = new System.Collections.Generic.List<ImplantConfigSet>();

            /// <summary>The topmost configuration (the last one), or null.</summary>
            public ImplantConfigSet TopMost => CurrentImplantConfigSetup.Count == 0 ? null : CurrentImplantConfigSetup[CurrentImplantConfigSetup.Count - 1];

            /// <summary>The configuration of the planned implant, or null.</summary>
            public ImplantConfigSet ImplantSet => CurrentImplantConfigSetup.Find(s => s.ToothPartLoadedFromThisConfig != null && s.ToothPartLoadedFromThisConfig.PartType == ToothPartType.ImplantForImplantPlanning);

            /// <summary>
            /// The configurations the set cannot stand with: the others of its part's type (one configuration per role).
            /// The stand-in's library lists no other incompatibilities.
            /// </summary>
            public System.Collections.Generic.List<ImplantConfigSet> GetIncompatibleConfigs(ImplantConfigSet set)
            {
                ToothPartType? type = set?.ToothPartLoadedFromThisConfig?.PartType;
                return CurrentImplantConfigSetup.FindAll(s => s != set && type != null && s.ToothPartLoadedFromThisConfig != null && s.ToothPartLoadedFromThisConfig.PartType == type
                    && s.ToothPartLoadedFromThisConfig != set.ToothPartLoadedFromThisConfig);
            }

            /// <summary>Adds the set at its place from the implant up (implant, interface, abutment, others), taking out and returning the incompatible ones.</summary>
            public System.Collections.Generic.List<ImplantConfigSet> AddConfigToCorrectPositionAndReturnIncompatibleConfigs(ImplantConfigSet set)
            {
                System.Collections.Generic.List<ImplantConfigSet> incompatible = GetIncompatibleConfigs(set);
                CurrentImplantConfigSetup.RemoveAll(s => incompatible.Contains(s) || s == set);
                int rank = Rank(set);
                int index = CurrentImplantConfigSetup.FindIndex(s => Rank(s) > rank);
                CurrentImplantConfigSetup.Insert(index < 0 ? CurrentImplantConfigSetup.Count : index, set);
                return incompatible;
            }

            private static int Rank(ImplantConfigSet set)
            {
                switch (set.ToothPartLoadedFromThisConfig?.PartType)
                {
                    case ToothPartType.ImplantForImplantPlanning:
                        return 0;
                    case ToothPartType.AbutmentInterface:
                        return 1;
                    case ToothPartType.Abutment:
                        return 2;
                    default:
                        return 3;
                }
            }
        }

        /// <summary>A tooth whose library part is missing from the installed library or corrupt there.</summary>
        public class BrokenLibraryInformationItem
        {
            public Tooth AffectedTooth { get; set; }
        }

        /// <summary>The part types whose configuration the tooth keeps (Tooth.ImplantConfigs).</summary>
        public static class ImplantConfigs
        {
            public static ToothPartTypeCollection ImplantConfigsSavedInTooth => new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning, ToothPartType.Abutment, ToothPartType.AbutmentInterface);
        }
    }
}
