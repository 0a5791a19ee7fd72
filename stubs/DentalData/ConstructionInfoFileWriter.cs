// Stand-in for the CAD host's DentalData.ConstructionInfoFileWriter (writes the construction info file for
// production); not the host's code.
namespace DentalData
{
    public static class ConstructionInfoFileWriter
    {
        /// <summary>The blank a part of this type is milled from: abutments from the abutment blank, all else from the standard blank.</summary>
        public static ToothPartType GetProductionBlankTypeOfPartToProduce(ToothPartType partType)
        {
            return partType == ToothPartType.SelectedAbutment || partType == ToothPartType.Abutment
                ? ToothPartType.ProductionBlankAbutment
                : ToothPartType.ProductionBlank;
        }
    }
}
