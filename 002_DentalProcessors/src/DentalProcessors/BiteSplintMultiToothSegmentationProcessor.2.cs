using System;
using System.Collections.Generic;
using System.Linq;
using DentalConfig;

namespace DentalProcessors
{
    public class BiteSplintMultiToothSegmentationProcessor : MultiToothSegmentationProcessor
    {
        public BiteSplintMultiToothSegmentationProcessor():
            base()
        {
            this.m_DongleModuleID = 15;
            this.ControlTypeName = "DentalProcessorControls.BiteSplint.BiteSplintMultiToothSegmentationProcessorControl";
        }

        public override DentalData.ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override DentalData.ToothPartTypeCollection GetSegmentedToothPartTypes()
        {
            return new DentalData.ToothPartTypeCollection(
                DentalData.ToothPartType.z_sgImplantAbutmentWithoutGlazed);
        }

        public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority)
        {
            if(t == null)
            {
                toothPriority = -1;
                return false;
            }

            DentalData.ToothPart part = GetPartForInput(t);
            if(part == null)
            {
                return false;
            }

            if(t.ReconstructionType == DentalData.ReconstructionType.implantToothBridge)
            {
                bool? isMissingInInputMesh =
                    ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, part);
                if(isMissingInInputMesh != false)
                {
                    toothPriority = 0;
                }
            }

            bool? isApplicable = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if(GetSegmentedToothPart(t) != null)
            {
                toothPriority = 0; // In wizard, segmented objects will be segmented again, so they must be removed
            }

            if (t.ReconstructionType != DentalData.ReconstructionType.BiteSplint)
            {
                if (t.ReconstructionType != DentalData.ReconstructionType.BiteSplintNormalBite || 
                    !DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint)
                {
                    toothPriority = 0;
                }
            }

            return isApplicable;
        }

        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            if(tryTeeth == null || tryTeeth.Count <= 0)
            {
                return tryTeeth;
            }

            List<DentalData.Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if(teeth == null || teeth.Count <= 0)
            {
                return teeth;
            }

            if (!DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationAllowed)
            {
                return new List<DentalData.Tooth>();
            }

            bool bBiteSplintOnly = false;
            bool bAnyProsthesisTypeBiteSplint = false;
            foreach (DentalData.Tooth tooth in teeth.ToArray())
            {
                if (tooth.ReconstructionType == DentalData.ReconstructionType.BiteSplint)
                {
                    bAnyProsthesisTypeBiteSplint = true;
                    bBiteSplintOnly = true;
                }
                else if (tooth.ReconstructionType == DentalData.ReconstructionType.BiteSplintNormalBite)
                {
                    bBiteSplintOnly = true;
                }
            }

            if (bBiteSplintOnly)
            {
                if (!DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationInWizard)
                {
                    priority = 0; // in wizard, do not scan for segmented, or suggest when segmentation is not allowed for the application
                }

                if (!DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint &&
                    !bAnyProsthesisTypeBiteSplint)
                {
                    priority = 0; // in wizard, do not scan for segmented for the prosthesis type, or suggest when segmentation is not allowed for the application
                }
                else if (priority > 0)
                {
                    foreach (DentalData.Tooth tooth in teeth)
                    {
                        if (GetSegmentedToothPart(tooth) == null)
                        {
                            return teeth;
                        }
                    }

                    // all teeth already segmented -> not as wizard action
                    priority = 0;
                }

                return teeth;
            }

            return new List<DentalData.Tooth>();
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts() // In general all result parts that need to remain after the processing
        {
            DentalData.ToothPartTypeCollection seg = GetSegmentedToothPartTypes();
            DentalData.ToothPartTypeCollection mod = new DentalData.ToothPartTypeCollection(
                DentalData.ToothPartType.z_im2,
                DentalData.ToothPartType.z_ml2,
                DentalData.ToothPartType.z_sgTeethGingiva);

            return seg.Join(mod);
        }
        public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly() // Parts spread from input parts, or inner scripts
        {
            DentalData.ToothPartTypeCollection segIndirect = new DentalData.ToothPartTypeCollection(
                DentalData.ToothPartType.z_sgImplantAbutmentWithoutGlazed);
            DentalData.ToothPartTypeCollection resT = DentalData.ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            return segIndirect.Join(resT);
        }

        public override DentalData.ToothPartTypeCollection GetInputParts() // All parts that are mandatory to process this tooth
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.z_in2, DentalData.ToothPartType.z_im1);
        }

        public override DentalData.ToothPartType? GenerateGingivaAfterSegmentationPartType(List<DentalData.Tooth> teeth)
        {
            return DentalData.ToothPartType.z_sgTeethGingiva;
        }

        public static int GetBiteSplintMultiToothGenerationMode(DentalData.Tooth t)
        {
            return 2;
        }

        public override bool CreateSegmentedMarginDrawingInterfaceAutomatically
        {
            get { return false; }
        }

        public override DentalData.ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
        {
            return new DentalData.ConstructionParamCollection();
        }
    }
}
