using DentalData;

namespace DentalProcessors
{
    public partial class ExtractSurgicalGuideBottomProcessor
    {
        /// <summary>
        /// The surface is cut out of the base mesh the guide is designed on; before one was chosen, out of
        /// the first base mesh type (GetInputParts) an applicable tooth holds, else the base mesh.
        /// </summary>
        public override ToothPartType GetInputToothPartType()
        {
            ToothPart designPart = GetJaw() != null ? GetGuideDesignInformationForCurrentProcessor(GetJaw())?.PartUsedForGuideDesign : null;
            if (designPart != null)
                return designPart.PartType;
            foreach (ToothPartType type in GetInputParts())
                foreach (Tooth t in ApplicableTeeth)
                    if (t[type] != null)
                        return type;
            return ToothPartType.BaseMesh;
        }
    }
}
