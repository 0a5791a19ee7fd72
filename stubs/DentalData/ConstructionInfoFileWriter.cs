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

        /// <summary>Whether the part probably came from a merge: it holds merge sources or carries the merge's SubObject_ data;
        /// null without a part.</summary>
        public static bool? WasThisPartProbablyMergedOnce(ToothPart part)
        {
            if (part == null)
                return null;
            return part.MergedPartSourceToothParts.Count > 0 || part.GetMeshDataKeys().Exists(k => k.StartsWith("SubObject_"));
        }
    }
}
