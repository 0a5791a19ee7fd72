// Stand-in for the CAD host's DentalData.I18nProvider (texts in the user's language and notation); not the host's code.
namespace DentalData
{
    public static class I18nProvider
    {
        /// <summary>The tooth number as shown to the user: its number (the notation the stand-in uses).</summary>
        public static string GetToothNumberForDisplay(int toothNumber)
        {
            return toothNumber.ToString();
        }
    }
}
