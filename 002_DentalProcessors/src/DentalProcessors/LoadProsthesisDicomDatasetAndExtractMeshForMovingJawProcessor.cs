using System.Collections.Generic;

namespace DentalProcessors
{
    /// <summary>
    /// Loads the prosthesis scan for the moving jaw. RegInfo and ProsthesisDICOMInfo point the base
    /// class at the moving-jaw data, and only upper teeth apply.
    /// </summary>
    public class LoadProsthesisDicomDatasetAndExtractMeshForMovingJawProcessor : LoadSecondDicomDatasetAndExtractMeshProcessor
    {
        public override void PrepareAction()
        {
            base.PrepareAction();
            // Hide moving jaw
            if (GetJaw() is not null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw is not null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan is not null)
            {
                // The scan hidden here is the prosthesis scan stored for the static jaw.
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan.Visible = false;
            }
        }
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Licence dongle check, done once
            if (ModuleGlobals.ProsthesisMovingJawApplicableTeethLicenseState == 0)
            {
                // Once-only licence gate with its own state. After a failed or pending check no
                // teeth are returned.
                ModuleGlobals.ProsthesisMovingJawApplicableTeethLicenseState = 1;
                if (!ModuleGlobals.DongleActivatorCheckSyncT(11, 0))
                {
                    ModuleGlobals.ReportDongleCheckFailure();
                    return new List<DentalData.Tooth>();
                }
                ModuleGlobals.ProsthesisMovingJawApplicableTeethLicenseState = 2;
            }
            else if (ModuleGlobals.ProsthesisMovingJawApplicableTeethLicenseState == 1)
            {
                return new List<DentalData.Tooth>();
            }

            // The processor is not applicable if the read dicom scan mesh was not available
            if (applicableTeeth.Count != 0 && applicableTeeth[0].Jaw is not null && applicableTeeth[0].Jaw.ImplantPlanningData is not null && applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformationForMovingJaw is not null && applicableTeeth[0].Jaw.DicomHeadScans.Count != 0)
            {
                var jaw = applicableTeeth[0].Jaw;
                // Only applies when the moving jaw is selected for planning and its alignment
                // workflow is not disabled.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning == DentalData.JawType.Moving && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser != DentalData.DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.AlignmentDisabled)
                {
                    // Disable if one of the registration processors was not executed
                    foreach (var dicomPart in jaw.DicomHeadScans)
                    {
                        // Returns no teeth if a head scan lacks the moving-jaw DICOM-to-DICOM
                        // registration. It also does so if the static workflow is not manual and
                        // neither static registration ran on that scan.
                        if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DentalData.DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ManualRegistration && dicomPart.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)) == false && dicomPart.GetProcessorUsed(typeof(RegisterDicomToMeshForStaticJawProcessor)) == false || dicomPart.GetProcessorUsed(typeof(RegisterDicomToDicomForMovingJawProcessor)) == false)
                            return new List<DentalData.Tooth>();
                    }

                    // Show only if it has not been imported yet and set high priority
                    priority = HighPriority;
                    // High priority until any part of the jaw is marked by this processor, then 0.
                    foreach (var prosthesisDicomPart in jaw.AllPartsOfType(DentalData.ToothPartType.NoneAndAll))
                    {
                        if (prosthesisDicomPart.GetProcessorsUsed(GetType()))
                        {
                            priority = 0;
                            break;
                        }
                    }

                    // Manual registration: The priority needs to be set to normal priority because the DicomInfo is needed for the next processor besides the tooth parts
                    if (jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser == DentalData.DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ManualRegistration)
                        priority = 0;

                    return applicableTeeth;
                }
            }

            return new List<DentalData.Tooth>();
        }
        public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority)
        {
            // Return if the tooth is applicable for this processor: return true/false (true means applicableTooth was found, false means this tooth is not applicable) or null if applicableTooth was not determined
            // Default criteria: Only upper teeth may apply this processor
            return t.IsUpper;
        }
        public override DentalData.DicomRegistrationInformation RegInfo
        {
            get
            {
                if (GetJaw().ImplantPlanningData is not null)
                    return GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw;
                return null;
            }
        }

        public override DentalData.SecondDICOMObjectInformation ProsthesisDICOMInfo
        {
            get
            {
                if (GetJaw().ImplantPlanningData is not null)
                    return GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw;
                return null;
            }
            set
            {
                // Without planning data the assigned value is dropped.
                if (GetJaw().ImplantPlanningData is not null)
                {
                    GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw = value;
                }
            }
        }
    }
}
