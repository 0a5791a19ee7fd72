/*
 * Text attachment processor for ortho tooth models, offered only in study model mode with a study
 * model licence flag. It reads and changes only ortho tooth model parts, and the deformation data
 * of each such part is recalculated after that part is processed.
 */
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class OrthoTextAttachmentProcessor : ModelAttachmentProcessor
    {
        public OrthoTextAttachmentProcessor()
        {
            try
            {
                m_DongleModuleID = 31;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }


        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            List<DentalData.Tooth> list = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Only study model mode is checked; ortho mode alone gives an empty list.
            if (DentalData.Config.ApplicationSettings.StudyModelMode)
            {
                if (list.Count > 0)
                    if (DentalProcessorDLL.OrthoStudyModelAllowed || DentalProcessorDLL.StudyModelAllowed)
                        return list;
            }
            return new List<DentalData.Tooth>();
        }


        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoToothModel);
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoToothModel);
        }
        /// <summary>
        /// Null parts and parts of other types are left alone.
        /// </summary>
        protected override void PostProcessBase(DentalData.ToothPart part)
        {
            if (part != null)
                if (part.PartType == DentalData.ToothPartType.OrthoToothModel)
                {
                    OrthoModelEditInterface.RecalculateDeformationData(part);
                }

        }
    }
}
