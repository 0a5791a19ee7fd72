// Stand-in for the CAD host's DentalData.SurgicalGuide.PositionProperty (a sleeve position: drill length and handle); not the host's code.
namespace DentalData.SurgicalGuide
{
    public class PositionProperty
    {
        public string DrillLengthKeyword { get; set; }

        public string DrillHandleKeyword { get; set; }

        /// <summary>The offset (mm) from the sleeve's reference to the implant's bone level; null when not given.</summary>
        public float? OffsetSleeveReferenceToImplantBoneLevel { get; set; }

        public bool OffsetSleeveReferenceToImplantBoneLevelSpecified => OffsetSleeveReferenceToImplantBoneLevel.HasValue;
    }
}
