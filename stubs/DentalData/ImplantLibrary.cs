// Stand-in for the CAD host's implant library (DentalData.ImplantLibrary); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public static class ImplantLibrary
    {
        /// <summary>The library's entries; null while no library is loaded.</summary>
        public static List<IImplantLibraryEntry> Entries { get; set; }

        /// <summary>The unsigned entries the user was warned about already (each is warned about once).</summary>
        public static HashSet<IImplantLibraryEntry> UnsignedWarningsShown { get; } = new HashSet<IImplantLibraryEntry>();

        /// <summary>Forgets which unsigned entries were warned about, so a new step warns again.</summary>
        public static void ResetUnsignedWarningMessages()
        {
            UnsignedWarningsShown.Clear();
        }
    }
}
