/*
 * Segments a waxup scan, or a generic visualization scan that this processor converted earlier,
 * into per-tooth pontic or antagonist parts. Each finished tooth is then turned into a restorative
 * model. FinalizeAction either detaches a shared waxup scan from the current tooth or turns it
 * into a hidden generic visualization scan. It records the scan's original tooth list in
 * originalWaxupScansChangedType and sets mesh-data markers on the part. PrepareAction, UndoAction
 * and UndoWaxupScanPartTypeOrToothListChanges use that record to restore the scan.
 * GetCurrentInputPart checks the record first, so a converted scan still counts as a tooth's
 * input.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using DentalBaseDotNet;
using DentalBaseDotNet.GraphicsAndImageProcessing;
using DentalProcessors.ModelGeneratorProcessors;
using DentalData;
using DentalData.BaseClasses;
using static DentalData.Config;
using DentalConfig;

namespace DentalProcessors
{
    public class WaxupMultiToothSegmentationProcessor : MultiToothSegmentationProcessor
    {


        /// <summary>
        /// Maps each waxup part whose type or tooth membership this processor changed to the list
        /// read from its Teeth property at the first change. Undo uses it to re-add the part to
        /// those teeth. Keys are dropped once they are restored.
        /// </summary>
        protected readonly Dictionary<ToothPart, List<Tooth>> originalWaxupScansChangedType;

        public WaxupMultiToothSegmentationProcessor()
        {
            originalWaxupScansChangedType = new Dictionary<ToothPart, List<Tooth>>();

            m_DongleModuleID = 0;

            // Matches GenerateGingivaAfterSegmentationOnFinalizeActionDefaultValue, which also
            // returns null.
            GenerateGingivaAfterSegmentationOnFinalizeAction = (bool?)null;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return ReconstructionTypeCollection.TeethWithReconstructions;
        }

        public override bool? GenerateGingivaAfterSegmentationOnFinalizeActionDefaultValue
        {
            get
            {
                return null;
            }
        }

        public override ToothPartTypeCollection GetSegmentedToothPartTypes()
        {
            return new ToothPartTypeCollection(ToothPartType.Antagonist, ToothPartType.Pontic);
        }

        public virtual ToothPartTypeCollection GetSegmentedToothPartTypesPonticFirst()
        {
            return new ToothPartTypeCollection(ToothPartType.Pontic, ToothPartType.Antagonist);
        }

        /// <summary>
        /// Chooses the part type a tooth's segmentation result gets. Pontic teeth, as judged by
        /// IsPontic(t, true), use the Pontic-first order. The tooth's matching part decides the
        /// type. If it has none, the first type in the chosen order is used: Pontic for a pontic
        /// tooth, Antagonist otherwise.
        /// </summary>
        public override ToothPartType GetSegmentedToothPartType(Tooth t)
        {
            var waxupPartTypes = GetSegmentedToothPartTypes();
            if (LoadToothmodelProcessor.IsPontic(t, true))
            {
                waxupPartTypes = GetSegmentedToothPartTypesPonticFirst();
            }
            var p = t.GetPartByType(waxupPartTypes);
            if (p != null)
            {
                return p.PartType;
            }
            return waxupPartTypes[0];
        }

        protected override void OnSegmentedToothFinished(Tooth t, ToothPart tpInput, ToothPart tpSegmented)
        {
            // Empty or missing results are skipped, so no restorative model is built from a
            // segmentation without triangles.
            if (tpSegmented != null && tpSegmented.TriangleCount > 0)
            {
                var requestdPartType = tpSegmented.PartType; // attention: it may be possible that the tooth object is already deleted, do not ask for its values anymore
                GenerateRestorativeToothModelFromSegmentedToothModel(t, tpSegmented, requestdPartType, false, this);
            }
        }

        /// <summary>
        /// The base result is computed first but returned only if every check below passes. This
        /// method also resets toothPriority, so the base priority is always replaced by 0 or
        /// HighPriority.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            var applicable = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            toothPriority = 0; // default value
            if (!ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
            {
                return false;
            }
            if (t != null)
            {
                // When a jaw is selected, teeth with an unknown IsUpper are rejected as well as
                // teeth on the other jaw.
                if (_workingOnUpperJaw.HasValue && (t.IsUpper == null || t.IsUpper.Value != _workingOnUpperJaw.Value))
                {
                    return false;
                }

                ToothPart inputPart = GetPartForInput(t);
                if (inputPart != null)
                {
                    if (inputPart.TriangleCount == 0)
                    {
                        return false;
                    }

                    if (inputPart.PartType == ToothPartType.Generic)
                    {
                        //this is a modified Waxup Upper/Lower scan without an assigned Upper/Lower waxup scan!
                        //we only allow this special waxup scan if this scan was modified by this processor
                        //this enables at least the processor if it touches the right teeth first and allow him to change the modified Waxup Upper/Lower generic visualization scan type back if the processor wants to do that
                        if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysAllowOnGenericVisualizationScan)
                        {
                            // This marker is set to 1 by FinalizeAction and reset to 0 on undo.
                            // Without the AlwaysAllow setting, a generic visualization scan is
                            // therefore accepted only while this processor's conversion is still
                            // in place.
                            var partTypeChanged = inputPart.GetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged");
                            if (partTypeChanged.GetValueOrDefault() <= 0)
                            {
                                return false;
                            }
                        }
                        toothPriority = 0;
                    }
                }
                else
                {
                    toothPriority = 0;
                    return false; // we do not want to replace the input tooth model to allow blocking other processors and let them set a "Not applicable reason"
                }

                // HighPriority is given only when the tooth has no segmented part yet and no
                // allowed wizard skip is active. The wizard setting must also be on and the input
                // must still be a real Waxup scan. A converted Generic scan always gets priority
                // 0.
                if (HasSegmentedToothPart(t))
                {
                    toothPriority = 0;
                }
                else if (SkippingWizardStep_IsActive(t) && (SkippingWizardStep_IsAllowed(t)).GetValueOrDefault(true))
                {
                    toothPriority = 0;
                }
                else if (ApplicationSettings.WaxupMultiToothSegmentationAllowedInWizard && inputPart.PartType == ToothPartType.Waxup)
                {
                    toothPriority = HighPriority;
                }
                else
                {
                    toothPriority = 0;
                }
            }
            return applicable;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty candidate list is returned unchanged, without asking the base class.
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                List<Tooth> list = base.GetApplicableTeeth(tryTeeth, ref priority);
                // The base call still runs first. When segmentation is disabled globally, its
                // result is discarded and an empty list is returned.
                if (!ApplicationSettings.WaxupMultiToothSegmentationAllowed)
                {
                    return new List<Tooth>();
                }

                if (list != null && list.Count > 0)
                {
                    // With the wizard disabled, the teeth stay applicable but at priority 0.
                    if (!ApplicationSettings.WaxupMultiToothSegmentationAllowedInWizard)
                    {
                        priority = 0;
                    }
                    return list;
                }
                return list;
            }
            return tryTeeth;
        }


        public override ToothPartTypeCollection GetModifiedParts()
        {
            var waxupParts = this.GetSegmentedToothPartTypes();
            var others = new ToothPartTypeCollection(ToothPartType.WaxupSegmentedGeneratedGingivaAfterSegmentation, ToothPartType.AddedMargin, ToothPartType.GingivaAfterSegmentationSegmETM);

            // Combines the segmented pontic/antagonist types with the gingiva and margin part
            // types this processor also produces.
            return waxupParts.Join(others);

        }

        /// <summary>
        /// Waxup and Generic are reported here because FinalizeAction can switch a waxup scan to
        /// Generic.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            //some teeth may get a part type change: 27 = waxup => 41 = generic visualization scan (if it was modified)

            return new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.Generic);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.Generic);
        }

        public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
        {
            return ToothPartType.WaxupSegmentedGeneratedGingivaAfterSegmentation;
        }

        public override bool CreateSegmentedMarginDrawingInterfaceAutomatically
        {
            get
            {
                return false;
            }
        }
        public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
        {
            return new ConstructionParamCollection();
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            // Works per segmented part and goes through the owning tooth. The same scan can be
            // reached several times; the dictionary check and the PartType == Waxup test stop it
            // from being converted twice.
            var parts = GetAllSegmentedTeeth();
            if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysKeepInAllTeeth && parts != null && parts.Count > 0)
            {
                foreach (var tp in parts)
                {
                    Tooth t = tp.Tooth;
                    if (t != null)
                    {

                        ToothPart waxup = GetCurrentInputPart(t); // must also return the part if its part type was modified to generic visualization scan by an earlier processor

                        if (waxup != null && !ApplicationSettings.WaxupMultiToothSegmentationAlwaysKeepInAllTeeth &&
                            waxup.PartType == ToothPartType.Waxup)
                        {
                            // The tooth list is captured only on the first encounter, so later
                            // visits do not overwrite the record used by undo.
                            if (!originalWaxupScansChangedType.ContainsKey(waxup))
                            {
                                originalWaxupScansChangedType[waxup] = waxup.Teeth;
                            }
                            // While the scan is still held by more than one tooth, and the setting
                            // does not force conversion, it is only detached from the current
                            // tooth and keeps its Waxup type. The recorded list lets undo
                            // re-attach it.
                            if (!ApplicationSettings.WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScan && waxup.Teeth.Count > 1)
                            {
                                t.RemovePart(waxup);
                                continue;
                            }
                            // Before conversion the scan is re-attached to every originally
                            // recorded tooth, so the hidden generic scan stays linked to all of
                            // them.
                            foreach (var td in originalWaxupScansChangedType[waxup])
                            {
                                if (!td.IsPart(waxup))
                                {
                                    td.AddPart(waxup);
                                }
                            }
                            // These mesh-data entries persist on the part. They let
                            // IsApplicableTooth accept the converted scan and let undo restore its
                            // display name, even for parts missing from the dictionary.
                            waxup.SetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged", 1);
                            waxup.SetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalPartName", waxup.Name);
                            var currentNameOverrideForDisplay = waxup.NameOverrideForDisplay;
                            waxup.SetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalNameOverrideForDisplay", currentNameOverrideForDisplay);
                            // A display name is generated only when none is set, so an existing
                            // custom name is kept; the saved original is restored on undo.
                            if (ApplicationSettings.WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScanSetName && String.IsNullOrWhiteSpace(waxup.NameOverrideForDisplay))
                            {
                                waxup.NameOverrideForDisplay = (waxup.Name + " (" + ConfigBase.Translation["GenericVisualization"] + ")");
                            }
                            // The scan is recoloured for its new type and then hidden.
                            waxup.PartType = ToothPartType.Generic;
                            waxup.SetColorAndOpacityByType();
                            waxup.Visible = false;
                            ErrorReporting.AddSessionEvent("WaxupMultiToothSegmentationProcessorChangesPartTypeToGenericVisualization(Name=\"" + waxup.Name + "\")");
                        }
                    }
                }
            }
        }
        public override void PrepareAction()
        {
            base.PrepareAction();
            // Uses GetCurrentInputPart so scans already converted to Generic are found and
            // restored before segmentation starts again.
            foreach (var t in this.ApplicableTeeth)
            {
                ToothPart waxup = GetCurrentInputPart(t); // must also return the part if its part type was modified to generic visualization scan by an earlier processor
                if (waxup != null)
                {
                    if (waxup.PartType == ToothPartType.Generic || originalWaxupScansChangedType.ContainsKey(waxup))
                    {
                        //if the waxup scans changed the part type undo before because we cannot be sure that the others start together with us
                        UndoWaxupScanPartTypeOrToothListChanges(waxup);
                    }
                }
            }
        }

        public override void UndoAction()
        {
            base.UndoAction();
            foreach (var waxup in originalWaxupScansChangedType.Keys)
            {
                UndoWaxupScanPartTypeOrToothListChanges(waxup);
            }

            // Also restores input parts that carry only the mesh-data marker and have no
            // dictionary entry.
            foreach (var waxup in GetAllPartsForInput(true))
            {
                UndoWaxupScanPartTypeOrToothListChanges(waxup);
            }
        }

        /// <summary>
        /// Reverts a scan to its original state. A null or disposed part is ignored. A part is
        /// handled only if it is recorded in the dictionary or carries the PartTypeChanged marker.
        /// Calling it again on a restored part does nothing.
        /// </summary>
        public void UndoWaxupScanPartTypeOrToothListChanges(ToothPart tpWaxup)
        {
            if (tpWaxup != null)
            {
                if (!tpWaxup.IsDisposedViewerObject)
                {
                    //reset original part type
                    if (originalWaxupScansChangedType.ContainsKey(tpWaxup) || tpWaxup.GetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged").GetValueOrDefault() > 0)
                    {
                        if (tpWaxup.PartType != ToothPartType.Waxup)
                        {
                            ErrorReporting.AddSessionEvent("WaxupMultiToothSegmentationProcessorChangesPartTypeBackToWaxupScan(Name=\"" + tpWaxup.Name + "\")");
                            // The display name is restored only when the marker is set, because
                            // FinalizeAction saves it together with the marker. A recorded part
                            // that was only detached keeps its current name.
                            if (tpWaxup.GetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged").GetValueOrDefault() > 0)
                            {
                                tpWaxup.NameOverrideForDisplay = tpWaxup.GetMeshData_String("WaxupMultiToothSegmentationProcessorOriginalNameOverrideForDisplay");
                            }
                            // Clearing the marker stops IsApplicableTooth from accepting this part
                            // as Generic again unless it is converted anew.
                            tpWaxup.SetMeshData_Int("WaxupMultiToothSegmentationProcessorPartTypeChanged", 0);
                            tpWaxup.PartType = ToothPartType.Waxup;
                            tpWaxup.SetColorAndOpacityByType();
                        }

                        //reset original teeth list
                        if (originalWaxupScansChangedType.ContainsKey(tpWaxup))
                        {
                            // Parts that are not in their original teeth are re-added, and the
                            // entry is then removed so the restore runs only once.
                            foreach (var td in originalWaxupScansChangedType[tpWaxup])
                            {
                                if (!tpWaxup.IsInTooth(td))
                                {
                                    td.AddPart(tpWaxup);
                                }
                            }
                            originalWaxupScansChangedType.Remove(tpWaxup);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Recorded scans come first: a live, non-empty recorded part matches if it is in the tooth
        /// now or was in it originally. A tooth it was detached from therefore still finds it. The
        /// base lookup is used otherwise.
        /// </summary>
        public override ToothPart GetCurrentInputPart(Tooth t)
        {
            if (originalWaxupScansChangedType.Count > 0)
            {
                foreach (var waxupPartWithChangedType in originalWaxupScansChangedType.Keys)
                {
                    if (!waxupPartWithChangedType.IsDisposedViewerObject && waxupPartWithChangedType.TriangleCount > 0)
                    {
                        if (waxupPartWithChangedType.Teeth.Contains(t) || originalWaxupScansChangedType[waxupPartWithChangedType].Contains(t))
                        {
                            return waxupPartWithChangedType;
                        }
                    }
                }
            }

            return base.GetCurrentInputPart(t);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The finally block makes sure base disposal runs even if clearing fails.
                originalWaxupScansChangedType.Clear();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
