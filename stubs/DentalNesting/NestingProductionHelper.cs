// Stand-in for the CAD host's DentalNesting.NestingProductionHelper (the production state of nested parts);
// not the host's code.
using DentalData;

namespace DentalNesting
{
    public static class NestingProductionHelper
    {
        /// <summary>
        /// Whether the part was produced: the step that ends the production of nested blanks
        /// (NestingProductionFinishedProcessor) has marked it. Null for no part.
        /// </summary>
        public static bool? WasPartAlreadyProduced(ToothPart part)
        {
            if (part == null)
                return null;
            return part.GetProcessorsUsed("NestingProductionFinishedProcessor");
        }
    }
}
