// Stand-in for the CAD host's DentalData.DicomDataSettings (the case's settings of its DICOM data);
// not the host's code. A density reference is null until it is defined.
namespace DentalData
{
    public class DicomDataSettings
    {
        public float? ReferenceForTissue { get; set; }

        public float? ReferenceForBone { get; set; }

        public float? ReferenceForTooth { get; set; }

        public float? ReferenceForThreshold { get; set; }

        /// <summary>The density (HU) at which the volume's surface is extracted.</summary>
        public double CurrentIsoSurfaceThresholdValue { get; set; }
    }
}
