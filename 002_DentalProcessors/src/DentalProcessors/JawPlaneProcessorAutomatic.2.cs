/*
 * Sets the jaw plane without user interaction: there is no control type and InteractivityRequired
 * is false. The jaw plane is derived from the DICOM bounding geometry. GetApplicableTeeth narrows
 * the base class result to jaws that already have planning data, and skips them when manual
 * definition is configured and inspection mode is inactive. FinalizeAction creates the planning
 * data if it is missing, writes the plane and center, initializes implant planning through
 * ImplantPlanningHelper, and tags the scans with the JawPlaneProcessor type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using DentalBaseDotNet;
using DentalData.ImplantPlanning;


namespace DentalProcessors
{
    /// <summary>
    /// Defines jaw plane for implant planning
    /// </summary>
    public class JawPlaneProcessorAutomatic : JawPlaneProcessor
    {
        public JawPlaneProcessorAutomatic()
        {
            // Stays true unless every setting is assigned, so a throw disposes the base before
            // propagating.
            bool exceptionErrorOccurred = true;
            try
            {
                ControlTypeName = null;
                m_DongleModuleID = 11;
                InteractivityRequired = false;
                MultithreadAction = false;
                exceptionErrorOccurred = false;
            }
            finally
            {
                if (exceptionErrorOccurred)
                    base.Dispose(true);
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // An empty or null base result, or a first tooth without a jaw or planning data,
            // yields an empty list.
            if (teeth != null && teeth.Count != 0)
            {
                if (teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null)
                {
                    // When the manual definition setting is on and inspection mode is inactive for
                    // this jaw, no teeth are returned.
                    if (ApplicationSettingsProviderImplantPlanning.Instance.DefineJawPlaneManually && this.GetCurrentInspectionModeState(teeth[0].Jaw) == InspectionModeState.Inactive)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    else
                    {
                        return teeth;
                    }
                }
                else
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            else
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
        }

        public override void FinalizeAction()
        {
            // The plane position comes from DicomObject.GetCenter(). The top axis is bounding-box
            // axis 2, normalized. The front axis is axis 1 negated and normalized, so axis 1 of
            // (0, 2, 0) gives a front of (0, -1, 0).
            if (GetJaw().ImplantPlanningData == null)
            {
                GetJaw().ImplantPlanningData = new ImplantPlanningData(DicomObject, GetJaw());
            }
            GetJaw().ImplantPlanningData.JawPlanePosition = DicomObject.GetCenter();
            GetJaw().ImplantPlanningData.JawAxisTop = DicomObject.BoundingBoxO.GetAxis(2).GetNormalized();
            GetJaw().ImplantPlanningData.JawAxisFront = (DicomObject.BoundingBoxO.GetAxis(1) * -1d).GetNormalized();
            GetJaw().ImplantPlanningData.DicomCenter = DicomObject.BoundingBoxO.Center;
            var cadWindow = ImplantPlanningHelper.DentalCADWindow;
            var genericContainer = ImplantPlanningHelper.OverallContentContainer;
            var primaryViewerContainer = ImplantPlanningHelper.PrimaryViewerContainer;
            var jaw = GetJaw();
            var scenePrimary = ImplantPlanningHelper.ScenePrimary;
            // Passes the helper's CAD window, both containers and the primary scene together with
            // this jaw.
            ImplantPlanningHelper.InitializeImplantPlanningIfRequired(cadWindow, scenePrimary, jaw, primaryViewerContainer, genericContainer);
            foreach (DicomScan dicomScan in GetJaw().DicomHeadScans)
            {
                // Records typeof(JawPlaneProcessor) rather than this instance's own type, which
                // the base FinalizeAction would use.
                dicomScan.SetProcessorUsed(typeof(JawPlaneProcessor));
            }
            GC.KeepAlive(this);
        }

        private void DynDestructor()
        {
            DynFinalizer();
        }

        private void DynFinalizer()
        {
        }

        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                ImplantPlanningVisualizationPreset ret = ImplantPlanningVisualizationPreset.StandardCAD;
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <summary>
        /// Both branches run the empty DynFinalizer, then call the base Dispose in a finally block
        /// with the matching flag.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    DynDestructor();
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
                    DynFinalizer();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
