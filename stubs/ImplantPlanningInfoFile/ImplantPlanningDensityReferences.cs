// Stand-in for the CAD host's ImplantPlanningInfoFile.ImplantPlanningDensityReferences (the density
// references kept in the recent-values XML file); not the host's code. A value not set is written
// as an empty (nil) element and read back as not set.
using System.Xml.Serialization;

namespace ImplantPlanningInfoFile
{
    public class ImplantPlanningDensityReferences
    {
        public float? TissueReferenceValue { get; set; }

        public float? BoneReferenceValue { get; set; }

        public float? ToothReferenceValue { get; set; }

        public float? ThresholdReferenceValue { get; set; }

        [XmlIgnore]
        public bool TissueReferenceValueSpecified => TissueReferenceValue.HasValue;

        [XmlIgnore]
        public bool BoneReferenceValueSpecified => BoneReferenceValue.HasValue;

        [XmlIgnore]
        public bool ToothReferenceValueSpecified => ToothReferenceValue.HasValue;

        [XmlIgnore]
        public bool ThresholdReferenceValueSpecified => ThresholdReferenceValue.HasValue;
    }
}
