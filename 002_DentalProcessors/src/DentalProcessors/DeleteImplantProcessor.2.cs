/*
 * Deletes the planning implants on the applicable teeth after the user confirms.
 * GetApplicableTeeth picks teeth whose implant was placed with ImplantPositioningProcessor.
 * PrepareAction turns off selection visualization and runs the whole delete flow at once. That
 * flow uses a DeleteImplantManager to save the view, highlight and zoom to the implants, ask for
 * confirmation, and then either delete them or clear the highlight. FinalizeAction goes through
 * ShutDownImplantProcessor, which turns selection visualization back on and signals that DICOM
 * parameters changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalData;
using DentalData.ImplantPlanning;
using HC = DentalData.HelperClasses;
using SystemData = DentalData.SystemData;
using CB = DentalConfig.ConfigBase;

using DB = DentalBaseDotNet;

using DentalServices;

namespace DentalProcessors
{
    public class DeleteImplantProcessor : DentalHelperLib.ImplantPlanningProcessorBase
    {
        #region IDisposable

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected override void Dispose(bool disposing)
        {
            // Both branches pass the flag to the base unchanged. This class adds no cleanup of its
            // own.
            if (disposing)
            {
                base.Dispose(disposing);
            }
            else
            {
                base.Dispose(disposing);
            }
        }

        #endregion


        /// <summary>
        /// Compared with the dialog result in DeleteImplants. The OK option is the first entry
        /// added to the options list there.
        /// </summary>
        private int OK = 0;

        public DeleteImplantProcessor()
            : base()
        {
            m_DongleModuleID = 11; // add this even if no dongle is used
            MultithreadAction = false;
        }

        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            // If the base rejects every tooth, an empty list is returned without looking further.
            if (base.GetApplicableTeeth(tryTeeth, ref priority).Count == 0) { System.GC.KeepAlive(this); return new List<Tooth>(); }

            List<Tooth> retVal = new List<Tooth>();

            // Only the first tooth's jaw is checked for planning data. An empty tryTeeth list
            // falls through and yields an empty list.
            if (tryTeeth.Count > 0 && tryTeeth[0].Jaw.ImplantPlanningData != null)
            {
                foreach (Tooth tooth in tryTeeth)
                {
                    // Null teeth are skipped. A tooth qualifies only if it has an implant and its
                    // implant-planning part reports use of ImplantPositioningProcessor.
                    if (tooth != null && DentalHelperLib.ImplantPlanningHelper.HasImplant(tooth) && tooth[ToothPartType.IMPLANT_ON_IMPLANT_PLANNING] != null &&
                        tooth[ToothPartType.IMPLANT_ON_IMPLANT_PLANNING].GetProcessorsUsed(typeof(ImplantPositioningProcessor)))
                    {
                        retVal.Add(tooth);
                    }
                }

                // Priority is set to 0 only on this path. Otherwise it keeps whatever the base
                // call set.
                priority = 0;

                System.GC.KeepAlive(this);

                return retVal;
            }

            System.GC.KeepAlive(this);

            return retVal;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // Stays disabled during the dialog and deletion. ShutDownImplantProcessor turns it
            // back on.
            this.GetScene().VisualizeSelectedDisabled = true;

            // The full flow runs here, including the modal confirmation. FinalizeAction only shuts
            // down.
            DeleteImplants(ApplicableTeeth);
        }

        public override void FinalizeAction()
        {
            ShutDownImplantProcessor();
        }

        public override void ShutDownImplantProcessor()
        {
            base.ShutDownImplantProcessor();


            this.GetScene().VisualizeSelectedDisabled = false;


            // Sent after selection visualization is restored, so listeners see the final scene
            // state.
            DicomObject.NotifyParametersChanged();
            System.GC.KeepAlive(this);
        }

        public override bool? DicomDataIsInputPart
        {
            get { return true; }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get { { int retVal = DicomVisualizationRestrictions.DeleteImplantProcessorRestrictions; System.GC.KeepAlive(this); return retVal; } }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                ToothPartTypeCollection retVal = new ToothPartTypeCollection();

                // These surgical guide analysis parts are listed for removal when implant planning
                // output data is deleted.
                retVal.Add(ToothPartType.ANALYSIS_SURGICAL_GUIDE_CYLINDER);
                retVal.Add(ToothPartType.SCREW_PREVIEW_ANALYSIS);
                System.GC.KeepAlive(this);
                return retVal;
            }
        }

        private void DeleteImplants(List<Tooth> teethWithImplants)
        {
            List<PlanningImplant> implants = new List<PlanningImplant>();
            foreach (Tooth tooth in teethWithImplants)
            {
                // Teeth without an implant are skipped, so the list holds only the implant parts
                // found.
                if (DentalHelperLib.ImplantPlanningHelper.HasImplant(tooth))
                {
                    implants.Add((PlanningImplant)tooth.GetPartByType(ToothPartType.IMPLANT_ON_IMPLANT_PLANNING));
                }
            }

            DeleteImplantManager pm = new DeleteImplantManager(GetJaw(), GetScene());

            pm.SaveViewerSetup(); // save view must be done before the zooming/etc is changed in ColorImplantsToBeDeletedAndZoomIn
            pm.ColorImplantsToBeDeletedAndZoomIn(implants);
            GetScene().EnforceDrawNow(); // much faster now

            List<DentalConfig.MultiMessageBoxItemData> options = new List<DentalConfig.MultiMessageBoxItemData>();
            options.Add(new DentalConfig.MultiMessageBoxItemData(DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.OptionOK"], DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.DescriptionOK"], (System.Windows.Media.ImageSource)DentalConfig.ConfigBase.Icon["Ok.Icon"]));
            options.Add(new DentalConfig.MultiMessageBoxItemData(DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.OptionCancel"], DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.DescriptionCancel"], (System.Windows.Media.ImageSource)DentalConfig.ConfigBase.Icon["Cancel.Icon"]));

            // Builds the number list for the message. Implants shown as 14 and 15 give " 14,
            // 15.\n\n". The last entry is found by reference to the final list item. An empty list
            // leaves a single space.
            string implantNumbers = " ";
            foreach (PlanningImplant implant in implants)
            {
                if (implant != implants[implants.Count - 1])
                    implantNumbers += implant.ToothNumberForDisplay + ", ";
                else
                    implantNumbers += implant.ToothNumberForDisplay + ".\n\n";
            }
            string continueMessage = DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.ContinueMessage"];
            string messageString = DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.Message"] + implantNumbers + continueMessage;

            // The output-data deletion is only attempted after OK, because of short-circuit
            // evaluation. If either check fails, the implants are kept and their highlight is
            // cleared.
            if (pm.ShowWarningMessageAndReturnResult(DentalConfig.ConfigBase.Translation["DentalProcessors.DeleteImplantProcessor.DeleteImplantMessagebox.Title"],
                messageString, options) == OK && DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically()) // dialog might be interrupted when implant management is closed (implants == null) or when no input data exists
            {
                foreach (PlanningImplant implant_it in implants)
                {
                    foreach(Tooth tooth_it in implant_it.Teeth)
                    {
                        tooth_it.Selected = false; // unselect the tooth --> this is necessary because the masking of the upper half is a function of the selection!
                    }
                }
                // Each implant is deleted with focus reassignment enabled, so focus can move to a
                // remaining implant.
                pm.DeleteImplants(implants);
            }
            else
            {
                pm.ResetImplantColors(implants);
            }

            // Runs on both paths. It restores the view saved before zooming and undoes the opacity
            // reduction applied while highlighting.
            pm.ResetViewerSetup();

            DentalHelperLib.ImplantPlanningHelper.ResetOpacityOfSceneViewerObjects();

            System.GC.KeepAlive(this);
        }
    }
}
