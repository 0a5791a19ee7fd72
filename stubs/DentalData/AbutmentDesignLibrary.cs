// Stand-in for the CAD host's DentalData.AbutmentDesignLibrary (the library of custom abutment designs); not the host's code.
namespace DentalData
{
    public static class AbutmentDesignLibrary
    {
        /// <summary>The name of the library entry that every design of implementation version 1 is.</summary>
        public const string AbutmentDesignVersion1LibraryEntry = "AbutmentDesignVersion1";
    }
}
