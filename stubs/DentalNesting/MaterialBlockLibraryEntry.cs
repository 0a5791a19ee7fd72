// Stand-in for the CAD host's DentalNesting.MaterialBlockLibraryEntry (an entry of the material block library);
// not the host's code.
namespace DentalNesting
{
    public static class MaterialBlockLibraryEntry
    {
        private static Nesting s_TempNesting;

        /// <summary>The nesting the library uses to preview its blocks; made on first read.</summary>
        public static Nesting tempNesting => s_TempNesting ?? (s_TempNesting = new Nesting());
    }
}
