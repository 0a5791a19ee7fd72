/*
 * Reminds the user to load DICOM data: in implant planning mode, when the first tooth's jaw has no
 * head scans and ImplantPlanningHelper.ImplantTypesToBeSet is set, it takes the base class's teeth
 * at high priority. It never auto-accepts on wizard close, and when planning starts in inspection
 * mode its FinalizeAction switches the inspection state to SetAnchorPins before the base
 * finalization runs.
 */
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{    
    public class RemindToLoadDicomDataProcessor : ImplantPlanningProcessorBase
    {
        public RemindToLoadDicomDataProcessor()
        {
            // If a property assignment throws, the finally block disposes the base part before the
            // exception leaves the constructor.
            bool callDispose = true;

            try
			{
                ControlTypeName              = "DentalProcessorControls.RemindToLoadDicomDataProcessorControl";
                m_DongleModuleID             = 11;
                MultithreadAction            = false;

                callDispose = false;
            }
            finally
            {
                if (callDispose) base.Dispose(true);
            }
        }

        private void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
            
        }
        
        public override bool? GetAutoAcceptOnWizardClose()
        {
            return new bool?(false);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Any failed condition, including an empty tryTeeth or a null ImplantTypesToBeSet,
            // falls through to an empty list; a null head scan list counts as having no scans.
            if(Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null)
            {
                if(tryTeeth[0].Jaw.DicomHeadScans == null || tryTeeth[0].Jaw.DicomHeadScans.Count == 0)
                {
                    if (ImplantPlanningHelper.ImplantTypesToBeSet != null)
                    {
                        List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);

                        // An empty base result stays empty rather than being raised to high
                        // priority.
                        if (retVal.Count == 0) return new List<Tooth>();
                        
                        priority = HighPriority;
                        return retVal;
                    }
                }
            }

            return new List<Tooth>();
        }

        public override void FinalizeAction()
        {
            if (ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode)
            {
                if(GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    // Set before base.FinalizeAction runs, and only when the jaw has planning
                    // data.
                    CurrentInspectionModeState = InspectionModeState.SetAnchorPins;
                }
            }

            base.FinalizeAction();
        }               

        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                return false;
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get {return false;}
        }

        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            get
            {
                return false;
            }
        }
    
        protected override void Dispose(bool disposing)
        {
            // Each path releases this class's resources first and calls the base Dispose in
            // finally, so the base still runs if the release throws; the managed path also
            // releases unmanaged resources.
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
