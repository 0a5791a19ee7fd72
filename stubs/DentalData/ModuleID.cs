// Stand-in for the CAD host's licence module numbers under the name ModuleID (DentalData.ModuleID); not the host's code.
// The number is this stand-in's own (the host's is not known); its licence question is refused as every other.
namespace DentalData
{
    public static class ModuleID
    {
        /// <summary>The integrated tooth range (editing the tooth library's models).</summary>
        public const uint IntegratedToothRange = 45;
    }
}
