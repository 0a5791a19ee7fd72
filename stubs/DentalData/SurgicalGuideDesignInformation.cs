// Stand-in for the CAD host's DentalData.SurgicalGuideDesignInformation (what the user chose for the
// guide of one jaw: guide type, base mesh, workflow); not the host's code.
using static DentalData.SurgicalGuideData;

namespace DentalData
{
    public class SurgicalGuideDesignInformation
    {
        public GuideTypes SelectedGuideType { get; set; }

        /// <summary>The base mesh the guide is designed on.</summary>
        public ToothPart PartUsedForGuideDesign { get; set; }

        public string ChecksumAtFirstSelectionAsBaseMesh { get; set; }

        public bool SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration { get; set; }

        public SurgicalGuideWorkflows SurgicalGuideWorkflowMode { get; set; }

        public bool EnableStackableGuideDesign { get; set; }

        public bool EnableFixationGuideDesign { get; set; }

        /// <summary>Whether a gingiva contact surface is cut out of the base mesh for the guide.</summary>
        public bool DefineGingivaContactSurface { get; set; }

        /// <summary>The gingiva surface extracted from the base mesh (a part of the base mesh's tooth), or null.</summary>
        public ToothPart GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting()
        {
            return PartUsedForGuideDesign?.Tooth?[ToothPartType.ExtractedGingivaSurface];
        }
    }
}
