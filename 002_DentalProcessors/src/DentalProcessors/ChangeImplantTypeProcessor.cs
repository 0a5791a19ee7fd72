/*
 * Lets the user change the implant and reconstruction types of the teeth currently planned on, and
 * undoes that by restoring a snapshot. PrepareAction sets viewer visibilities and, on its first
 * call only, records each tooth's types and part list. UndoAction later puts back removed teeth
 * with their recorded parts, removes teeth added since, and restores the recorded types.
 * GetApplicableTeeth decides whether the step is offered and lowers its priority to 0 once the
 * relevant teeth already carry an implant type from ImplantTypesToBeSet.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;
using DentalProcessors.Models.Interface;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DentalProcessors
{
    public class ChangeImplantTypeProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Snapshot of implant type (Key) and reconstruction type (Value) per tooth, filled by
        /// BackupTeethSetup. Its key set also decides which teeth remain on the jaw after undo.
        /// </summary>
        public Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>> m_JawTeethSetupBackup;
        /// <summary>
        /// Read in UndoAction together with WorkWithoutProjectFile to decide whether teeth get the
        /// reference tooth's loadable parts and rejoin the dummy teeth list.
        /// </summary>
        public bool IsReattached;

        /// <summary>
        /// Part list per tooth, taken with the type snapshot and re-added when UndoAction puts a
        /// tooth back on the jaw.
        /// </summary>
        public Dictionary<Tooth, List<ToothPart>> m_TeethPartsSetupBackup;

        public ChangeImplantTypeProcessor()
        {
            IsReattached = false;
            // If any assignment below throws, constructed stays false and the finally block
            // disposes the base before the exception leaves the constructor.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ChangeImplantTypeProcessorControl";
                m_DongleModuleID = 11;
                m_JawTeethSetupBackup = new Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>>();
                m_TeethPartsSetupBackup = new Dictionary<Tooth, List<ToothPart>> { };
                MultithreadAction = false;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // All of these must hold, or an empty list is returned: planning mode is on, the input
            // is non-empty, the first tooth has a jaw with planning data, DICOM objects are
            // loaded, and no inverse data set is active. Only the first tooth's jaw is inspected.
            if (Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw is not null && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && tryTeeth[0].Jaw.ImplantPlanningData is not null && GetCurrentInspectionModeState(tryTeeth[0].Jaw) != InspectionModeState.InverseDataSetActive)
            {
                List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);

                bool hasUpperTeeth = false;
                bool hasLowerTeeth = false;
                foreach (Tooth t in result)
                {
                    if (t.IsUpper ?? false)
                        hasUpperTeeth = true;
                    if (t.IsLower ?? false)
                        hasLowerTeeth = true;
                }

                // In dual-jaw planning with teeth in both jaws, priority drops to 0 only when both
                // the upper and the lower side have a tooth whose implant type is in
                // ImplantTypesToBeSet. If only one side has one, HighPriority is set.
                if (tryTeeth[0].Jaw.ImplantPlanningData is not null && tryTeeth[0].Jaw.ImplantPlanningData.IsDualJawPlanning && hasUpperTeeth && hasLowerTeeth)
                {
                    bool hasUpperImplant = false;
                    bool hasLowerImplant = false;
                    foreach (Tooth tooth in result)
                    {
                        if (ImplantPlanningHelper.ImplantTypesToBeSet.Contains(tooth.ImplantType))
                        {
                            if (!hasUpperImplant && tooth.IsUpper == true)
                            {
                                hasUpperImplant = true;
                            }

                            if (!hasLowerImplant && tooth.IsLower == true)
                            {
                                hasLowerImplant = true;
                            }
                        }
                    }

                    if (hasUpperImplant && hasLowerImplant)
                    {
                        priority = 0;
                    }
                    else
                    {
                        priority = HighPriority;
                    }
                }
                else
                {
                    // In the single-jaw case, any one tooth with such an implant type sets
                    // priority 0. Otherwise the priority from the base call stays.
                    foreach (Tooth tooth in result)
                    {
                        if (ImplantPlanningHelper.ImplantTypesToBeSet.Contains(tooth.ImplantType))
                        {
                            priority = 0;
                        }
                    }
                }

                // In single-jaw planning, teeth linked to the first surgical guide boundary part
                // are dropped from the offered teeth.
                List<ToothPart> sgBoundaryParts = tryTeeth[0].Jaw.AllPartsOfType(ToothPartType.SurgicalGuideBoundary);
                if (sgBoundaryParts.Count > 0 && !tryTeeth[0].Jaw.ImplantPlanningData.IsDualJawPlanning)
                {
                    foreach (Tooth t in sgBoundaryParts[0].Teeth)
                    {
                        result.Remove(t);
                    }
                }

                GC.KeepAlive(this);
                return result;
            }


            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override void UndoAction()
        {
            // Teeth that are in the backup but no longer on the jaw are re-added together with the
            // parts recorded for them.
            base.UndoAction();
            Jaw jaw = GetJaw();

            foreach (var t in m_JawTeethSetupBackup.Keys)
            {
                if (t is not null && m_JawTeethSetupBackup is not null && !jaw.Teeth.Contains(t))
                {
                    jaw.AddTooth(t);
                    if (m_TeethPartsSetupBackup is not null && m_TeethPartsSetupBackup.ContainsKey(t))
                    {
                        foreach (ToothPart? tp in m_TeethPartsSetupBackup[t])
                        {
                            t.AddPart(tp);
                        }
                    }
                }

                // This check runs for every backed-up tooth, not only re-added ones. It copies
                // each loadable part type the tooth lacks from the first currently planned tooth,
                // and registers the tooth as a dummy tooth once.
                if (GetJaw().ImplantPlanningData.WorkWithoutProjectFile && IsReattached)
                {
                    Tooth refTooth = ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn[0];

                    foreach (ToothPart part in refTooth.GetPartsOfTypes(ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImplantPlanning))
                    {
                        if (t.GetPartByType(part.PartType) is null)
                        {
                            t.AddPart(part);
                        }
                    }

                    if (!ImplantPlanningHelper.ImplantPlanningDummyTeeth.Contains(t))
                    {
                        ImplantPlanningHelper.ImplantPlanningDummyTeeth.Add(t);
                    }
                }
            }

            // Teeth planned on now but absent from the backup were added after the snapshot. They
            // are removed, so the jaw again holds only the recorded teeth.
            foreach (var t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                if (t is not null && m_JawTeethSetupBackup is not null && !m_JawTeethSetupBackup.ContainsKey(t))
                {
                    jaw.RemoveTooth(t);
                }
            }

            RestoreTeethSetup();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            ViewerObjectVisibilities visibilityType = ViewerObjectVisibilities.ChangeImplantTypeProcessorVisibilities;
            var types = ToothPartTypeCollection.VisibleInChangeImplantTypeProcessor;
            ApplyViewerObjectVisibilityForProcessor(GetJaw(), types, visibilityType);

            // The backup is taken only while it is empty, so repeated PrepareAction calls keep the
            // first call's state as the undo target.
            if (m_JawTeethSetupBackup.Count == 0)
            {
                BackupTeethSetup();
            }
        }
        public override bool IsCriticallyInfluencingOutputData => true;
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParamCollection result = ConstructionParamCollection.All;
            GC.KeepAlive(this);
            return result;
        }

        protected void RestoreTeethSetup()
        {
            // Teeth without a backup entry keep their current types.
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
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
            List<Tooth> teeth = ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn;
            // Without a project file, dummy teeth are backed up too. The ContainsKey checks skip
            // teeth already recorded, including duplicates in the combined list.
            if (GetJaw().ImplantPlanningData.WorkWithoutProjectFile)
            {
                teeth.AddRange(ImplantPlanningHelper.ImplantPlanningDummyTeeth);
            }
            foreach (Tooth t in teeth)
            {
                if (!m_JawTeethSetupBackup.ContainsKey(t))
                {
                    ReconstructionType? reconstructiontype = t.ReconstructionType;
                    ImplantType? impType = t.ImplantType;
                    KeyValuePair<ImplantType?, ReconstructionType?> implantUnderDepartureTooth = new KeyValuePair<ImplantType?, ReconstructionType?>(impType, reconstructiontype);
                    m_JawTeethSetupBackup.Add(t, implantUnderDepartureTooth);
                }
                if (!m_TeethPartsSetupBackup.ContainsKey(t))
                {
                    List<ToothPart>? parts = t.Parts;
                    m_TeethPartsSetupBackup.Add(t, parts);
                }
            }
        }
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                // The jaw ridge spline preset takes precedence over the jaw plane preset. If
                // neither is defined, the standard CAD preset is used.
                if (ImplantPlanningHelper.Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                {
                    return ImplantPlanningVisualizationPreset.ChangeImplantTypeProcessorDefaultPresetWithJawRidgeDefined;
                }

                if (ImplantPlanningHelper.Jaw.ImplantPlanningData.JawPlane.IsValid)
                {
                    return ImplantPlanningVisualizationPreset.ChangeImplantTypeProcessorDefaultPresetWithJawPlaneDefined;
                }

                return ImplantPlanningVisualizationPreset.StandardCAD;
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A new collection is built on each call, listing the upper surgical guide ring
                // and the template badge as the parts deleted with the output data.
                var types = new ToothPartTypeCollection();
                types.Add(ToothPartType.SurgicalGuideRingUpper);
                types.Add(ToothPartType.SurgicalTemplateBadge);
                GC.KeepAlive(this);
                return types;
            }
        }
    }
}
