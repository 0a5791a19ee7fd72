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
        }

        /// <summary>The configurations of a tooth's implant system, from the implant up.</summary>
        public class ImplantConfigSetup
        {
            public System.Collections.Generic.List<ImplantConfigSet> CurrentImplantConfigSetup { get; } = new System.Collections.Generic.List<ImplantConfigSet>();

            /// <summary>The topmost configuration (the last one), or null.</summary>
            public ImplantConfigSet TopMost => CurrentImplantConfigSetup.Count == 0 ? null : CurrentImplantConfigSetup[CurrentImplantConfigSetup.Count - 1];
        }

        /// <summary>A tooth whose library part is missing from the installed library or corrupt there.</summary>
        public class BrokenLibraryInformationItem
        {
            public Tooth AffectedTooth { get; set; }
        }
    }
}
