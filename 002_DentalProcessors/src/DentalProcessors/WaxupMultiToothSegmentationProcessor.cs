/*
 * Selects teeth with reconstructions whose Waxup or GenericVisualizationScan input part has
 * triangles, lets the base class segment them, and turns each non-empty segment into a restorative
 * model. FinalizeAction then either detaches a shared Waxup scan from a tooth or converts it in
 * place to a hidden GenericVisualizationScan. It records the scan with its tooth list in
 * originalWaxupScansChangedType and marks it in mesh data. PrepareAction, UndoAction and
 * GetCurrentInputPart read that map and marker, and UndoWaxupScanPartTypeOrToothListChanges
 * reverses both the type change and the detaching, so the revert only has work after a finalize.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public class WaxupMultiToothSegmentationProcessor : MultiToothSegmentationProcessor
    {
        #region Membervariablen und Konstruktor

        /// <summary>
        /// Maps each Waxup scan changed in FinalizeAction to the list its Teeth property returned
        /// when first seen there. Entries are added only in FinalizeAction, removed one by one when
        /// a scan is reverted, and all cleared in Dispose. The list is what lets a detached scan be
        /// re-attached.
        /// </summary>
        protected readonly Dictionary<ToothPart, List<Tooth>> originalWaxupScansChangedType;

        public WaxupMultiToothSegmentationProcessor() : base()
        {
            originalWaxupScansChangedType = new Dictionary<ToothPart, List<Tooth>>();

            m_DongleModuleID = 0;
            GenerateGingivaAfterSegmentationOnFinalizeAction = null;
        }

        #endregion

        #region public methods

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            var ret = ReconstructionTypeCollection.TeethWithReconstructions;
            return ret;
        }

        /// <summary>
        /// Always null, so this processor supplies no default for generating gingiva after
        /// segmentation on finalize.
        /// </summary>
        public override bool? GenerateGingivaAfterSegmentationOnFinalizeActionDefaultValue
        {
            get
            {
                bool? ret = null;
                return ret;
            }
        }

        public override ToothPartTypeCollection GetSegmentedToothPartTypes()
        {
            var ret = new ToothPartTypeCollection(ToothPartType.ContactSurface,
                ToothPartType.MainTooth);
            return ret;
        }

        /// <summary>
        /// Same types with MainTooth first; GetSegmentedToothPartType uses this order for pontics,
        /// so their fallback entry is MainTooth.
        /// </summary>
        public virtual ToothPartTypeCollection GetSegmentedToothPartTypesPonticFirst()
        {
            var ret = new ToothPartTypeCollection(ToothPartType.MainTooth,
                ToothPartType.ContactSurface);
            return ret;
        }

        /// <summary>
        /// Pontics (waxup teeth counted as pontics) switch to the MainTooth-first collection. The type
        /// of the part GetPartByType finds is returned, and the first collection entry is used only
        /// when no such part exists. Example: a non-pontic tooth with neither part yields
        /// ContactSurface.
        /// </summary>
        public override ToothPartType GetSegmentedToothPartType(Tooth t)
        {
            var baseTypes = GetSegmentedToothPartTypes();

            if (LoadToothmodelProcessor.IsPontic(t, considerWaxupTeethAsPontics: true))
            {
                baseTypes = GetSegmentedToothPartTypesPonticFirst();
            }

            var tp = t.GetPartByType(baseTypes);

            if (tp != null)
            {
                var ret = tp.PartType;
                return ret;
            }

            return baseTypes[0]; // returns veneer (contact surface) or pontic (main)
        }

        protected override void OnSegmentedToothFinished(DentalData.Tooth t, DentalData.ToothPart tpInput,
            DentalData.ToothPart tpSegmented)
        {
            // Missing or empty segments are skipped, so a restorative model is built only from a
            // segment with triangles, from that part alone, with no notification email, and with
            // this processor passed along.
            if (tpSegmented != null && tpSegmented.TriangleCount > 0)
            {
                ToothPartType? partType = tpSegmented.PartType;
                const bool useAllInputParts = false;
                const bool sendNotificationEmail = false;
                MultiToothSegmentationProcessor.GenerateRestorativeToothModelFromSegmentedToothModel(t, tpSegmented,
                    partType, useAllInputParts, sendNotificationEmail, this);
            }
        }

        /// <summary>
        /// Returns false for teeth without a reconstruction type in TeethWithReconstructions, on
        /// the wrong jaw, or without a non-empty input part, and otherwise returns the base result.
        /// Priority is reset to 0 and becomes HighPriority only when wizard use is allowed, the
        /// tooth is not already segmented (with gingiva if required), no skipping step applies, and
        /// the input is still a Waxup scan.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            var ret = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            toothPriority = 0;

            if (!ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
            {
                return false;
            }

            if (t != null)
            {
                if (_workingOnUpperJaw.HasValue)
                {
                    // While a jaw is being worked on, a tooth whose IsUpper is unknown is rejected
                    // just like one on the other jaw.
                    if (!t.IsUpper.HasValue || t.IsUpper.Value != _workingOnUpperJaw.Value)
                    {
                        return false;
                    }
                }

                var tp = GetPartForInput(t);
                if (tp != null)
                {
                    if (tp.TriangleCount == 0)
                    {
                        return false;
                    }

                    // Das Zahnmodell ist bereits ein isoliertes Generic Visualization-Modell
                    if (tp.PartType == ToothPartType.GenericVisualizationScan)
                    {
                        // A GenericVisualizationScan is accepted only if the setting always allows
                        // it or FinalizeAction's mesh-data marker is above 0, meaning this
                        // processor converted it from Waxup; a missing marker counts as 0.
                        if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysAllowOnGenericVisualizationScan && ((tp.GetMeshData_Int(
                                                                                                                         "WaxupMultiToothSegmentationProcessorPartTypeChanged") ?? 0) <=
                                                                                                                     0))
                        {
                            return false;
                        }

                        toothPriority = 0;
                    }
                }
                else
                {
                    toothPriority = 0;
                    return false;
                }

                if (HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
                {
                    toothPriority = 0;
                }
                else if ((SkippingWizardStep_IsActive(t) &&
                          (SkippingWizardStep_IsAllowed(t) ?? true)))
                {
                    toothPriority = 0;
                }
                else if (ApplicationSettings.WaxupMultiToothSegmentationAllowedInWizard)
                {
                    if (tp.PartType == ToothPartType.Waxup)
                    {
                        toothPriority = HighPriority;
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                }
                else
                {
                    toothPriority = 0;
                }
            }

            return ret;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Null or empty input is handed back unchanged without asking the base class.
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                var ret = base.GetApplicableTeeth(tryTeeth, ref priority);

                if (!ApplicationSettings.WaxupMultiToothSegmentationAllowed)
                {
                    return new List<Tooth>(); // Don't process ==> Don't remove from tryTeeth
                }

                if (ret != null && ret.Count > 0)
                {
                    if (!ApplicationSettings.WaxupMultiToothSegmentationAllowedInWizard)
                    {
                        priority = 0;
                    }

                    return ret;
                }

                return ret;
            }

            return tryTeeth;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Segmented part types plus generated gingiva, top and high-resolution parts are
            // modified directly; the input scans appear only in the indirect list.
            var ret = GetSegmentedToothPartTypes()
                .Join(new ToothPartTypeCollection(ToothPartType.GeneratedGingiva, ToothPartType.Top,
                    ToothPartType.HighResolution));
            return ret;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Waxup and GenericVisualizationScan parts change indirectly because FinalizeAction
            // may detach them from teeth or switch their type.
            var ret = new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.GenericVisualizationScan);
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            var ret = new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.GenericVisualizationScan);
            return ret;
        }

        public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
        {
            return ToothPartType.GeneratedGingiva;
        }

        public override bool CreateSegmentedMarginDrawingInterfaceAutomatically => false;

        public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
        {
            var ret = new ConstructionParamCollection();
            return ret;
        }

        /// <summary>
        /// Unless the setting keeps scans in all teeth, each segmented tooth whose current input is
        /// a Waxup scan is handled after base finalization. The scan is recorded once with its
        /// tooth list. If more than one tooth holds it and conversion is not forced, it is only
        /// detached from this tooth. Otherwise it is re-attached to every recorded tooth and
        /// converted to a hidden GenericVisualizationScan.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysKeepInAllTeeth)
            {
                var allTp = GetAllSegmentedTeeth();

                if (allTp != null && allTp.Count > 0)
                {
                    foreach (var tpst in allTp)
                    {
                        var t = tpst.Tooth;

                        if (t != null)
                        {
                            var tp = GetCurrentInputPart(t);

                            if (tp != null && !ApplicationSettings.WaxupMultiToothSegmentationAlwaysKeepInAllTeeth &&
                                tp.PartType == ToothPartType.Waxup)
                            {
                                // Only the first sighting is stored, so teeth handled later that
                                // share the scan do not overwrite the recorded tooth list.
                                if (!originalWaxupScansChangedType.ContainsKey(tp))
                                {
                                    originalWaxupScansChangedType[tp] = tp.Teeth;
                                }


                                if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScan && tp.Teeth.Count > 1)
                                {
                                    t.RemovePart(tp);
                                }
                                else
                                {
                                    // Re-attaching undoes any earlier detaching, so the converted
                                    // scan is held by every tooth recorded for it.
                                    foreach (var recordedTooth in originalWaxupScansChangedType[tp])
                                    {
                                        if (!recordedTooth.IsPart(tp))
                                        {
                                            recordedTooth.AddPart(tp);
                                        }
                                    }

                                    // The marker and saved names let IsApplicableTooth accept the
                                    // converted scan, and let the undo path restore the display
                                    // name even when no map entry exists.
                                    tp.SetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged", 1);
                                    var name = tp.Name;
                                    tp.SetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalPartName", name);
                                    var noafd = tp.NameOverrideForDisplay;
                                    tp.SetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalNameOverrideForDisplay",
                                        noafd);

                                    // The translated suffix is added only when no display override
                                    // exists, so an existing override is kept.
                                    if (ApplicationSettings.WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScanSetName
                                        && string.IsNullOrWhiteSpace(tp.NameOverrideForDisplay))
                                    {
                                        tp.NameOverrideForDisplay =
                                            tp.Name + " (" + DentalConfig.ConfigBase.Translation["GenericVisualization"] +
                                            ")";
                                    }

                                    // The type is switched before recolouring by type, then the
                                    // scan is hidden and the change is logged as a session event.
                                    tp.PartType = ToothPartType.GenericVisualizationScan;
                                    tp.SetColorAndOpacityByType();
                                    tp.Visible = false;
                                    DentalConfig.ErrorReporting.AddSessionEvent("WaxupMultiToothSegmentationProcessorChangesPartTypeToGenericVisualization" + "(Name=\"" + tp.Name + "\")");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After base preparation, any applicable tooth whose current input is a
        /// GenericVisualizationScan or a recorded scan is reverted to Waxup and re-attached, so a
        /// re-run starts from the original scans. Detached scans are found through the map inside
        /// GetCurrentInputPart.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            foreach (var tmpT in ApplicableTeeth)
            {
                var tp = GetCurrentInputPart(tmpT);

                if (tp != null)
                {
                    if (tp.PartType == ToothPartType.GenericVisualizationScan || originalWaxupScansChangedType.ContainsKey(tp))
                    {
                        UndoWaxupScanPartTypeOrToothListChanges(tp);
                    }
                }
            }
        }

        /// <summary>
        /// Reverts recorded scans first, then every part from GetAllPartsForInput(true), which also
        /// covers scans that carry only the mesh-data marker; a scan reverted twice is untouched
        /// the second time.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();

            foreach (var tp in new List<ToothPart>(originalWaxupScansChangedType.Keys))
            {
                UndoWaxupScanPartTypeOrToothListChanges(tp);
            }

            foreach (var tp in GetAllPartsForInput(true))
            {
                UndoWaxupScanPartTypeOrToothListChanges(tp);
            }
        }

        /// <summary>
        /// Acts only on a live scan that is recorded or marked. Type, colour and marker are reset
        /// only if the type is no longer Waxup, and the display override only when the marker was
        /// set. The scan is then re-attached to its recorded teeth and forgotten, so repeating the
        /// call does nothing.
        /// </summary>
        public void UndoWaxupScanPartTypeOrToothListChanges(ToothPart tpWaxup)
        {
            if (tpWaxup != null)
            {
                if (!tpWaxup.IsDisposedViewerObject)
                {
                    if (originalWaxupScansChangedType.ContainsKey(tpWaxup) ||
                         tpWaxup.GetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged") > 0)
                    {
                        if (tpWaxup.PartType != ToothPartType.Waxup)
                        {
                            DentalConfig.ErrorReporting.AddSessionEvent("WaxupMultiToothSegmentationProcessorChangesPartTypeBackToWaxupScan" + "(Name=\"" + tpWaxup.Name + "\")");

                            if (tpWaxup.GetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged") > 0)
                            {
                                tpWaxup.NameOverrideForDisplay = tpWaxup.GetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalNameOverrideForDisplay");
                            }

                            tpWaxup.SetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged", 0);
                            tpWaxup.PartType = ToothPartType.Waxup;
                            tpWaxup.SetColorAndOpacityByType();
                        }

                        if (originalWaxupScansChangedType.ContainsKey(tpWaxup))
                        {
                            foreach (var tmpT in originalWaxupScansChangedType[tpWaxup])
                            {
                                if (!tpWaxup.IsInTooth(tmpT))
                                {
                                    tmpT.AddPart(tpWaxup);
                                }
                            }

                            originalWaxupScansChangedType.Remove(tpWaxup);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recorded scans come first because a detached scan is no longer among the tooth's parts.
        /// The first live, non-empty recorded scan that holds the tooth now or held it before wins;
        /// otherwise the base lookup is used.
        /// </summary>
        public override ToothPart GetCurrentInputPart(Tooth t)
        {
            if (originalWaxupScansChangedType.Count > 0)
            {
                foreach (var tp in originalWaxupScansChangedType.Keys)
                {
                    if (!tp.IsDisposedViewerObject && tp.TriangleCount > 0 && (tp.Teeth.Contains(t) || originalWaxupScansChangedType[tp].Contains(t)))
                    {
                        return tp;
                    }
                }
            }

            var ret = base.GetCurrentInputPart(t);
            return ret;
        }

        #endregion

        #region dispose

        /// <summary>
        /// Base disposal sits in finally, so it runs even if clearing the map throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                originalWaxupScansChangedType.Clear();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
