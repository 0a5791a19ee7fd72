// Stand-in for the CAD host's DentalData.AbutmentDesign (the design of a custom abutment from the abutment design library); not the host's code.
namespace DentalData
{
    public class AbutmentDesign
    {
        /// <summary>The design's name in the library.</summary>
        public string Name { get; set; }

        /// <summary>The abutment design implementation version the design is made for.</summary>
        public int VersionNumber { get; set; }
    }
}
