// Stand-in for the CAD host's DentalData.StockAbutmentConfig (the stock abutment chosen for an implant); not the host's code.
namespace DentalData
{
    public class StockAbutmentConfig
    {
        /// <summary>Whether the stock abutment is a multi-unit abutment; null when not known.</summary>
        public bool? IsMultiUnitAbutment { get; set; }
    }
}
