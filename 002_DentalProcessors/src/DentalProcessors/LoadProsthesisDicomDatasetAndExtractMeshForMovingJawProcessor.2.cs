/*
 * Loads a prosthesis DICOM dataset for the moving jaw, as a subclass of
 * LoadSecondDicomDatasetAndExtractMeshProcessor. It points that base at the moving-jaw copies of
 * the registration data and prosthesis DICOM info. The processor is offered only for upper teeth.
 * It also requires that both jaws are planned and that every head scan has already been registered
 * for the static jaw. Otherwise an empty list keeps it out of the workflow. On preparation it
 * hides the static jaw's prosthesis scan, so only the one being loaded stays visible.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class LoadProsthesisDicomDatasetAndExtractMeshForMovingJawProcessor : LoadSecondDicomDatasetAndExtractMeshProcessor
    {
        /// <summary>
        /// Runs the base preparation first, then hides the static-jaw prosthesis scan if the jaw,
        /// its info and its scan all exist. ImplantPlanningData itself is dereferenced without a
        /// null check.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            if (base.GetJaw() != null && base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw != null && base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan != null)
            {
                base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan.Visible = false;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Three-state gate on Module1.wnf. On the first call (0) it is set to 1 before
            // DongleActivatorCheckSyncT runs. A failed check leaves it at 1, calls anit and
            // returns an empty list. Every later call then sees 1 and returns empty. Only a passed
            // check sets it to 2, which lets this and all later calls continue.
            if (Module1.wnf == 0)
            {
                Module1.wnf = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.anit();
                    return new List<Tooth>();
                }
                Module1.wnf = 2;
            }
            else
            {
                if (Module1.wnf == 1)
                {
                    return new List<Tooth>();
                }
            }
            if (applicableTeeth.Count > 0)
            {
                // Only the first applicable tooth's jaw is inspected. At least one DICOM head scan
                // is required, so a jaw with no head scans is never offered this processor.
                if (applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null && applicableTeeth[0].Jaw.DicomHeadScans.Count != 0)
                {
                    Jaw jaw = applicableTeeth[0].Jaw;
                    // Needs both jaws planned and a moving-jaw workflow other than registration
                    // informed by the DICOM head scan.
                    if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BOTH && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.DICOMRegistrationInformedByDICOMHeadScan)
                    {
                        foreach (DicomScan dicomHeadScan in jaw.DicomHeadScans)
                        {
                            // A head scan passes if the static workflow is mesh-shape based or the
                            // scan went through either static-jaw registration processor. It must
                            // also not have used the moving-jaw DICOM-to-DICOM processor yet. A
                            // single failing scan rejects the whole list.
                            if ((jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.DICOMRegistrationInformedByMeshShape || (dicomHeadScan.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)) || dicomHeadScan.GetProcessorUsed(typeof(RegisterDicomToMeshForStaticJawProcessor)))) && !dicomHeadScan.GetProcessorUsed(typeof(RegisterDicomToDicomForMovingJawProcessor)))
                            {
                                continue;
                            }
                            return new List<Tooth>();
                        }
                        // Priority starts high. It drops to 0 if any prosthesis part already used
                        // this processor type, or if the moving-jaw workflow is mesh-shape based,
                        // so a finished or unneeded load is not pushed forward.
                        priority = base.HighPriority;
                        foreach (ToothPart item in jaw.AllPartsOfType(ToothPartType.PROSTHESIS))
                        {
                            if (!item.GetProcessorsUsed(GetType()))
                            {
                                continue;
                            }
                            priority = 0;
                            break;
                        }
                        if (jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.DICOMRegistrationInformedByMeshShape)
                        {
                            priority = 0;
                        }
                        return applicableTeeth;
                    }
                    return new List<Tooth>();
                }
                return new List<Tooth>();
            }
            return new List<Tooth>();
        }

        /// <summary>
        /// Per-tooth filter: only upper teeth qualify, and tryTeeth and toothPriority are ignored.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return t.IsUpper;
        }

        /// <summary>
        /// Redirects the base to the moving-jaw registration info. It is null when
        /// ImplantPlanningData is missing, but GetJaw() must not return null here.
        /// </summary>
        public override DicomRegistrationInformation RegInfo
        {
            get
            {
                if (base.GetJaw().ImplantPlanningData != null)
                {
                    return base.GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw;
                }
                return null;
            }
        }

        public override SecondDICOMObjectInformation ProsthesisDICOMInfo
        {
            get
            {
                if (base.GetJaw().ImplantPlanningData != null)
                {
                    return base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw;
                }
                return null;
            }
            // A value set while ImplantPlanningData is null is silently dropped.
            set
            {
                if (base.GetJaw().ImplantPlanningData != null)
                {
                    base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw = value;
                }
            }
        }
    }
}
