// Stand-in for the CAD host's DentalData.ImplantPlanningInfoFileManager (reads and writes the
// implant planning info files); not the host's code.
using DentalBaseDotNet;
using ImplantPlanningInfoFile;

namespace DentalData
{
    public static class ImplantPlanningInfoFileManager
    {
        /// <summary>The volume's four density references; null without a volume.</summary>
        public static ImplantPlanningDensityReferences CreateImplantPlanningDensityReferences(DicomScan dicomScan)
        {
            if (dicomScan == null)
                return null;
            return new ImplantPlanningDensityReferences
            {
                TissueReferenceValue = dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.TISSUE),
                BoneReferenceValue = dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.BONE),
                ToothReferenceValue = dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.ENAMEL),
                ThresholdReferenceValue = dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.THRESHOLD),
            };
        }
    }
}
