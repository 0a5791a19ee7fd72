/*
 * Implements an implant-planning processor that changes the implant and reconstruction types of
 * the teeth being planned, and can undo those changes. PrepareAction takes a one-time snapshot of
 * each planned tooth's types and parts in the two backup dictionaries. UndoAction uses that
 * snapshot to put back removed teeth and their parts, drop teeth added since the snapshot, and
 * reset the types through RestoreTeethSetup. GetApplicableTeeth decides when the processor is
 * offered and at what priority, based on the implant types already set on the candidate teeth.
 */
#nullable disable
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    public class ChangeImplantTypeProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Snapshot of each tooth's implant type and reconstruction type, keyed by tooth; entries
        /// are only added when the key is absent, so the first recorded state wins.
        /// </summary>
        public Dictionary<DentalData.Tooth, KeyValuePair<ImplantType?, ReconstructionType?>> m_JawTeethSetupBackup;
        /// <summary>
        /// Checked in UndoAction together with WorkWithoutProjectFile; while it is false, the
        /// dummy-tooth re-registration is skipped.
        /// </summary>
        public bool IsReattached;
        /// <summary>
        /// Per-tooth part list recorded at backup time and re-added to teeth that UndoAction puts
        /// back into the jaw.
        /// </summary>
        public Dictionary<DentalData.Tooth, List<ToothPart>> m_TeethPartsSetupBackup;

        public ChangeImplantTypeProcessor()
        {
            IsReattached = false;
            // If any setup step throws, the base part is disposed before the exception is
            // rethrown, so a half-built processor does not keep base resources.
            try
            {
                ControlTypeName = "DentalProcessorControls.ChangeImplantTypeProcessorControl";
                m_DongleModuleID = 11;
                m_JawTeethSetupBackup = new Dictionary<DentalData.Tooth, KeyValuePair<ImplantType?, ReconstructionType?>>();
                m_TeethPartsSetupBackup = new Dictionary<DentalData.Tooth, List<ToothPart>>();
                MultithreadAction = false;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            // An empty list is returned when planning mode is off, the list is empty, the first
            // tooth has no jaw or planning data, no DICOM objects are loaded, or the jaw is in
            // maxillo-mandibular relation inspection.
            if (Config.ApplicationSettings.ImplantPlanningMode)
            {
                bool upper = false, lower = false;
                if (tryTeeth.Count > 0 && tryTeeth[0].Jaw != null && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() &&
                    tryTeeth[0].Jaw.ImplantPlanningData != null && GetCurrentInspectionModeState(tryTeeth[0].Jaw) != InspectionModeState.MaxilloMandibularRelation)
                {
                    List<DentalData.Tooth> at = base.GetApplicableTeeth(tryTeeth, ref priority);
                    foreach (DentalData.Tooth t in at)
                    {
                        if (t.IsUpper == true) upper = true;
                        if (t.IsLower == true) lower = true;
                    }
                    // In dual-jaw planning with candidates in both jaws, priority 0 is kept only
                    // if both jaws have a tooth whose implant type is in ImplantTypesToBeSet. For
                    // example, if only upper teeth have such a type, lower stays false and
                    // priority becomes HighPriority.
                    if (tryTeeth[0].Jaw.ImplantPlanningData != null && tryTeeth[0].Jaw.ImplantPlanningData.IsDualJawPlanning && upper && lower)
                    {
                        upper = false; lower = false;
                        foreach (DentalData.Tooth t in at)
                        {
                            if (ImplantPlanningHelper.ImplantTypesToBeSet.Contains(t.ImplantType))
                            {
                                upper = upper || t.IsUpper == true;
                                lower = lower || t.IsLower == true;
                                if (upper && lower)
                                {
                                    priority = 0;
                                    break;
                                }
                            }
                        }
                        if (!(upper && lower))
                        {
                            priority = base.HighPriority;
                        }
                    }
                    else
                    {
                        // In single-jaw planning, one matching tooth is enough to set priority 0;
                        // if none matches, the priority set by the base call is left unchanged.
                        foreach (DentalData.Tooth t in at)
                        {
                            if (ImplantPlanningHelper.ImplantTypesToBeSet.Contains(t.ImplantType))
                            {
                                priority = 0;
                            }
                        }
                    }
                    return at;
                }
            }
            return new List<DentalData.Tooth>();
        }

        public override void UndoAction()
        {
            base.UndoAction();
            DentalData.Jaw jaw = GetJaw();
            // Re-adds backed-up teeth that are no longer in the jaw, together with their recorded
            // parts.
            foreach (DentalData.Tooth t in m_JawTeethSetupBackup.Keys)
            {
                if (t != null && m_JawTeethSetupBackup != null && !jaw.Teeth.Contains(t))
                {
                    jaw.AddTooth(t);
                    if (m_TeethPartsSetupBackup != null && m_TeethPartsSetupBackup.ContainsKey(t))
                    {
                        foreach (ToothPart tp in m_TeethPartsSetupBackup[t])
                            t.AddPart(tp);
                    }
                }
                // Runs for every backed-up tooth, not only re-added ones. It copies the loadable
                // part types that the tooth lacks from the first currently planned tooth, then
                // registers the tooth as a dummy tooth once.
                if (this.GetJaw().ImplantPlanningData.WorkWithoutProjectFile && IsReattached)
                {
                    DentalData.Tooth originalT = ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn[0];
                    foreach (ToothPart tp in originalT.GetPartsOfTypes(ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImplantPlanning))
                    {
                        if (t.GetPartByType(tp.PartType) == null)
                        {
                            t.AddPart(tp);
                        }
                    }
                    if (!ImplantPlanningHelper.ImplantPlanningDummyTeeth.Contains(t))
                    {
                        ImplantPlanningHelper.ImplantPlanningDummyTeeth.Add(t);
                    }
                }
            }
            // Teeth that are planned now but absent from the snapshot were added after it was
            // taken, so they are removed from the jaw.
            foreach (DentalData.Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                if (t != null)
                {
                    if (m_JawTeethSetupBackup != null && !m_JawTeethSetupBackup.ContainsKey(t))
                    {
                        jaw.RemoveTooth(t);
                    }
                }
            }
            // Runs last, after the jaw's tooth set has been restored.
            RestoreTeethSetup();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            ViewerObjectVisibilities viewerObjectVisibilities = ViewerObjectVisibilities.ChangeImplantTypeProcessorVisibilities;
            ToothPartTypeCollection toothPartTypes = ToothPartTypeCollection.VisibleInChangeImplantTypeProcessor;
            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), toothPartTypes, viewerObjectVisibilities);
            // Takes the snapshot only on the first prepare, so a later prepare cannot overwrite
            // the state that undo returns to.
            if (m_JawTeethSetupBackup.Count == 0)
            {
                //backup teeth setup
                BackupTeethSetup();                
            }
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                return true;
            }
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return ConstructionParamCollection.All;
        }

        protected void RestoreTeethSetup()
        {
            // Only teeth that are currently planned and also in the snapshot get their types
            // reset; the stored nullable values are unwrapped with .Value.
            foreach (DentalData.Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                if (m_JawTeethSetupBackup.ContainsKey(t))
                {
                    t.ImplantType = m_JawTeethSetupBackup[t].Key.Value;
                    t.ReconstructionType = m_JawTeethSetupBackup[t].Value.Value;
                }
            }
        }

        protected void BackupTeethSetup()
        {
            List<DentalData.Tooth> teeth = new List<DentalData.Tooth>(ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn);
            // When working without a project file, dummy teeth are included as well, so undo can
            // restore their types and parts too.
            if (this.GetJaw().ImplantPlanningData.WorkWithoutProjectFile)
            {
                teeth.AddRange(ImplantPlanningHelper.ImplantPlanningDummyTeeth);
            }
            foreach (DentalData.Tooth t in teeth)
            {
                if (!m_JawTeethSetupBackup.ContainsKey(t))
                {
                    KeyValuePair<ImplantType?, ReconstructionType?> value = new KeyValuePair<ImplantType?, ReconstructionType?>(t.ImplantType, t.ReconstructionType);
                    m_JawTeethSetupBackup.Add(t, value);
                }
                if (!m_TeethPartsSetupBackup.ContainsKey(t))
                {
                    m_TeethPartsSetupBackup.Add(t, t.Parts);
                }
            }
        }

        protected override DentalHelperLib.ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                // Prefers the jaw-ridge preset when a ridge spline exists. Otherwise it uses the
                // jaw-plane preset if the plane is valid, and falls back to StandardCAD.
                if (DentalHelperLib.ImplantPlanningHelper.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                {
                    return DentalHelperLib.ImplantPlanningVisualizationPreset.ChangeImplantTypeProcessorDefaultPresetWithJawRidgeDefined;
                }
                else if(DentalHelperLib.ImplantPlanningHelper.Jaw.ImplantPlanningData.JawPlane.IsValid)
                {
                    return DentalHelperLib.ImplantPlanningVisualizationPreset.ChangeImplantTypeProcessorDefaultPresetWithJawPlaneDefined;
                }
                else
                {
                    return DentalHelperLib.ImplantPlanningVisualizationPreset.StandardCAD;
                }
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A new collection with the two part types this processor generates is built on
                // every get.
                ToothPartTypeCollection toRemove = new ToothPartTypeCollection();
                toRemove.Add(ToothPartType.ChangeImplantTypeProcessorSupportingGeometryPart);
                toRemove.Add(ToothPartType.RestorationPreview3DPrintModelFromChangreImplantTypeProcessor);
                return toRemove;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both branches call base.Dispose in a finally block, so base cleanup still runs if
            // the processor's own cleanup throws.
            if (disposing)
            {
                try
                {
                    DisposeManaged();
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
                    DisposeUnmanaged();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        private void DisposeUnmanaged()
        {

        }
    }
}
