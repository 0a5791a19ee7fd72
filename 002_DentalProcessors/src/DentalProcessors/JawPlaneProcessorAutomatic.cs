/*
 * Decides whether the automatic jaw-plane step applies to a set of teeth, then fills in that jaw's
 * implant planning data from the scan volume. GetApplicableTeeth narrows the base processor's
 * result, and FinalizeAction writes the plane values before starting the planning view. The base
 * implementation of each method runs first in GetApplicableTeeth and last in FinalizeAction.
 */
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using static DentalData.ImplantPlanning;
using System.Windows;
using System.Windows.Controls;
using DentalHelperLib;

namespace DentalProcessors
{
    public class JawPlaneProcessorAutomatic : JawPlaneProcessor
    {
        public JawPlaneProcessorAutomatic()
        {
            ControlTypeName = null;
            m_DongleModuleID = 11;
            InteractivityRequired = false;
            MultithreadAction = false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Only the first tooth's jaw is checked below, and every rejection returns an empty
            // list rather than null.
            var appliesFor = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (appliesFor == null || appliesFor.Count == 0)
                return new List<Tooth>();
            if (appliesFor[0].Jaw == null || appliesFor[0].Jaw.ImplantPlanningData == null)
                return new List<Tooth>();
            if (ApplicationSettingsProviderImplantPlanning.Instance.DefineJawPlaneManually &&
                (GetCurrentInspectionModeState(appliesFor[0].Jaw) == InspectionModeState.None ||
                 GetCurrentInspectionModeState(appliesFor[0].Jaw) == InspectionModeState.ModeJawPlaneProspective))
                return new List<Tooth>();

            return appliesFor;
        }

        public override void FinalizeAction()
        {
            // Creates the planning data when absent, so the assignments below never write to null.
            if (GetJaw().ImplantPlanningData == null)
                GetJaw().ImplantPlanningData = new ImplantPlanningData(DicomObject, GetJaw());
            GetJaw().ImplantPlanningData.JawPlanePosition = DicomObject.GetCenter();
            GetJaw().ImplantPlanningData.JawAxisTop = DicomObject.BoundingBoxO.GetAxis(2).GetNormalized();
            // Negating the second axis reverses its direction, e.g. (0, 3, 0) becomes (0, -1, 0)
            // after normalizing.
            GetJaw().ImplantPlanningData.JawAxisFront = (DicomObject.BoundingBoxO.GetAxis(1) * -1.0).GetNormalized();
            GetJaw().ImplantPlanningData.DicomCenter = DicomObject.BoundingBoxO.Center;
            var primaryWindow = DentalHelperLib.ImplantPlanningHelper.DentalCADWindow;
            var contentContainer = DentalHelperLib.ImplantPlanningHelper.OverallContentContainer;
            var primaryViewerContainer = DentalHelperLib.ImplantPlanningHelper.PrimaryViewerContainer;
            DentalHelperLib.ImplantPlanningHelper.InitializeImplantPlanningIfRequired(
                primaryWindow,
                DentalHelperLib.ImplantPlanningHelper.ScenePrimary,
                GetJaw(),
                primaryViewerContainer,
                contentContainer);
            // Runs only after the plane values are stored and the planning view has been
            // initialized.
            base.FinalizeAction();
        }

        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get { return ImplantPlanningVisualizationPreset.StandardCAD; }
        }
    }
}
