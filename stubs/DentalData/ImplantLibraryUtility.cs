// Stand-in for the CAD host's DentalData.ImplantLibraryUtility (helpers around the implant library); not the host's code.
namespace DentalData
{
    public static class ImplantLibraryUtility
    {
        /// <summary>The configurations of the implant parts of a tooth (one per part chosen from the library; null where none is).</summary>
        public class ImplantConfigs
        {
            /// <summary>The stock abutment chosen, or null.</summary>
            public ImplantConfig StockAbutmentConfig { get; set; }
        }
    }
}
