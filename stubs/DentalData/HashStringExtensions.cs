// Stand-in for the CAD host's extension that writes a geometry hash as text (for comparing hashes kept as strings);
// not the host's code.
using System.Globalization;

namespace DentalData
{
    public static class HashStringExtensions
    {
        /// <summary>The hash as text in one fixed form (16 upper-case hex digits), so equal hashes give equal strings.</summary>
        public static string GenerateNormalizedStringForSimplifiedHashComparision(this long hash)
        {
            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }
    }
}
