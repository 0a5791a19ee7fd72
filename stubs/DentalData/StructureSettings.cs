// Stand-in for the CAD host's DentalData.StructureSettings (the settings of a structure added to or cut from a guide); not the host's code. Plain data.
namespace DentalData
{
    public class StructureSettings
    {
        /// <summary>The structure's number within the case.</summary>
        public int StructureID { get; set; }
    }
}
