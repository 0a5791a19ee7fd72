using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalBaseDotNet.ColorHelper;
using DentalBaseDotNet.IO;
using DentalData;
using DentalData.DataExchange;
using DentalData.ExtractionCore;
using DentalData.ExtractorCore;
using DentalData.ImplantPlanning;
using DentalData.ThreeDCore;
using DentalConfig;
using DentalHelperLib;
using DentalHelperLib.Threading;

namespace DentalProcessors
{
    /// <summary>
    /// Handles the reminder to load two matching Dicom data sets when a new implant is inserted for planning.
    /// </summary>
    public class RemindToLoadDicomDataProcessor : ImplantPlanningProcessorBase
    {
        #region Constructor
        /// <summary>
        /// The module ID and the single-threaded mode are fixed here, before any action runs.
        /// </summary>
        public RemindToLoadDicomDataProcessor() : base()
        {
            //Initial setup of this processor in the base class.
            this.ControlTypeName = "DentalProcessorControls.RemindToLoadDicomDataProcessorControl";
            //Each processor is assigned a module ID in Watermark checker to check on dongle matching
            this.m_DongleModuleID = 11;
            //Switch off the multi thread action mode for this processor.
            this.MultithreadAction = false;
            GC.KeepAlive(this);
        }
        #endregion // Constructor
        #region Action
        /// <summary>
        /// This is false for all (first) base classes that do not need a Dicom scan for their operation.
        /// </summary>
        protected override bool DicomObjectRequiredForProcessor => false;

        /// <summary>
        /// Implant planing loads it's own ViewUserArrangements. Not in this base class.
        /// </summary>
        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass => false;

        /// <summary>
        /// Processor is not critical for output data.
        /// </summary>
        public override bool IsCriticallyInfluencingOutputData => false;


        /// <summary>
        /// Gets all teeth where this processor is applicable. Return empty list if no teeth are applicable.
        /// </summary>
        /// <param name="tryTeeth">The teeth for which the popup menu, ribbon bar or control was opened and which will be modified on command execution.</param>
        /// <param name="priority">Priority for this properties node.</param>
        /// <returns>A sub set of teeth where this processor is applicable.</returns>
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            // Applies only in implant planning mode, when the jaw has no head scans yet and
            // implant types are pending. This is the case where loading dicom data should be
            // reminded.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null)
            {
                // A null scan list counts as empty.
                if (tryTeeth[0].Jaw.DicomHeadScans == null || tryTeeth[0].Jaw.DicomHeadScans.Count == 0)
                {
                    if (ImplantPlanningHelper.ImplantTypesToBeSet != null)
                    {
                        System.Collections.Generic.List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

                        // An empty base result returns a fresh empty list and leaves the priority
                        // unchanged.
                        if (teeth.Count == 0)
                        {
                            GC.KeepAlive(this);
                            return new System.Collections.Generic.List<Tooth>();
                        }

                        priority = base.HighPriority;

                        return teeth;
                    }
                }
            }

            GC.KeepAlive(this);
            return new System.Collections.Generic.List<Tooth>();
        }

        /// <summary>
        /// Sets the current inspection mode state, if configured.
        /// </summary>
        public override void FinalizeAction()
        {
            // Inspection mode is switched on before the base finalize runs, so the base finalize
            // sees it.
            if (ApplicationSettingsProviderImplantPlanning.Instance.StartImplantPlanningInInspectionMode && this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                this.CurrentInspectionModeState = InspectionModeState.Active;
            }

            base.FinalizeAction();
        }

        /// <summary>
        /// Switches off auto accepting.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose() { return false; }

        /// <summary>
        /// Releasing managed resources also runs the unmanaged release, so disposing covers both.
        /// </summary>
        void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }
        void ReleaseUnmanagedResources()
        {
        }
        #endregion // Action
        #region IDisposable Members
        /// <summary>
        /// Disposes @this instance.
        /// </summary>
        /// <param name="disposing">Whether to release managed and unmanaged code, or just unmanaged code.</param>
        /// <filterpriority>2</filterpriority>
        protected override void Dispose(bool disposing)
        {
            // Both branches call base.Dispose in a finally block, so the base class is disposed
            // even if the release throws.
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(disposing);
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
                    base.Dispose(disposing);
                }
            }
            
        }
        #endregion
    }
}
