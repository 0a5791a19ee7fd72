/*
 * Offers this processor for lower teeth when planning covers both jaws, the jaw already holds at
 * least one DICOM head scan, and the chosen DICOM alignment workflow isn't registering after the
 * prototype is produced; PrepareAction then hides the moving jaw's prosthesis DICOM scan.
 * Applicability comes from the base class's list, a dongle check run once for this class, and the
 * first returned tooth's jaw, and any failed condition yields an empty list.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;


namespace DentalProcessors
{
    public class LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor : LoadSecondDicomDatasetAndExtractMeshProcessor
    {   
        /// <summary>
        /// 0 means not yet checked, 1 means the check started or failed, 2 means it passed; being
        /// static, one result serves every instance of this class.
        /// </summary>
        private static int _dongleCheckState;

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (_dongleCheckState == 0)
            {
                // The state becomes 1 before the check runs, so after a failed check every later
                // call returns an empty list without checking again.
                _dongleCheckState = 1;

                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    return new List<Tooth>();
                }

                _dongleCheckState = 2;
            }
            else if (_dongleCheckState == 1) return new List<Tooth>();

            if(retVal.Count > 0 && retVal[0].Jaw != null && retVal[0].Jaw.ImplantPlanningData != null && retVal[0].Jaw.ImplantPlanningData.RegistrationInformation != null && retVal[0].Jaw.DicomHeadScans.Count > 0)
            {
                var jaw                                 = retVal[0].Jaw;
                var implantPlanningData                 = jaw.ImplantPlanningData;
                DicomRegistrationInformation regInfo    = implantPlanningData.RegistrationInformation;

                if(jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Both && 
                   regInfo.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.RegisterPrimaryDicomToMotionDicomAfterPrototypeIsProduced)
                {
                    // Starts high and drops to 0 below when an intraoral scan was already handled
                    // by this processor or the mandibular jaw is fixed; for example, with workflow
                    // None_MandibularJawIsFixed the caller still gets the teeth back, at priority
                    // 0.
                    priority = HighPriority;

                    foreach(DicomScan dicomScan in jaw.DicomHeadScans)
                    {
                        // A single head scan already registered by the static jaw DICOM-to-DICOM
                        // processor is enough to withdraw this processor.
                        if(dicomScan.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor))) return new List<Tooth>();
                    }

                    foreach(ToothPart mesh in jaw.AllPartsOfType(ToothPartType.IntraOralScan))
                    {
                        if(mesh.GetProcessorsUsed(this.GetType()))
                        {
                            priority = 0;
                            break;
                        }
                    }

                    if(jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None_MandibularJawIsFixed) priority = 0;

                    return retVal;
                }
                else return new List<Tooth>();

            }
            else return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retVal = t.IsLower;

            return retVal;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            if (GetJaw() != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan != null)
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan.Visible = false;
            }
        }
    }
}
